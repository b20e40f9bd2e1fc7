#!/usr/bin/env bash
# Builds and runs the project's parts: `bash run.sh test` starts the directory stand-in,
# builds everything, runs the tests and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/.run"
services() {
  bash stubs/ldap/slapd.sh "$1" "$run/ldap"
}
case "${1:-}" in
  test)
    services stop 2>/dev/null || true
    services start
    trap 'services stop' EXIT
    dotnet test Security.slnx
    ;;
  *)
    echo "usage: bash run.sh test" >&2
    exit 2
    ;;
esac
