#!/usr/bin/env bash
# Builds and runs the project's parts: `bash run.sh test` starts PostgreSQL and the directory stand-in,
# builds everything, runs the tests and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/.run"
mkdir -p "$run"
postgres_start() {
  # a throwaway cluster on 127.0.0.1:5433 with the schema and the sample data; initdb refuses root
  local data bin
  bin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
  data=$(mktemp -d -t sso-pg.XXXXXX)
  echo "$data" > "$run/pg.dir"
  chown postgres "$data"
  su postgres -c "'$bin/initdb' -A trust -U postgres -D '$data/db' >/dev/null && '$bin/pg_ctl' -D '$data/db' -l '$data/log' -w -o \"-k '$data' -p 5433 -c listen_addresses=127.0.0.1\" start >/dev/null"
  psql -q -h 127.0.0.1 -p 5433 -U postgres -c "CREATE DATABASE sso"
  cat 002_ZALNERASSOService/db/schema.sql examples/data.sql | psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 5433 -U postgres -d sso
}
postgres_stop() {
  [ -f "$run/pg.dir" ] || return 0
  local data
  data=$(cat "$run/pg.dir")
  [ -f "$data/db/postmaster.pid" ] && kill "$(head -1 "$data/db/postmaster.pid")" && sleep 1
  rm -rf "$data" "$run/pg.dir"
}
services() {
  if [ "$1" = start ]; then postgres_start; else postgres_stop; fi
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
