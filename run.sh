#!/usr/bin/env bash
# Builds and runs the project's parts: `bash run.sh test` builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
  test)
    dotnet test Security.slnx
    ;;
  *)
    echo "usage: bash run.sh test" >&2
    exit 2
    ;;
esac
