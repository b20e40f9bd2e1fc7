#!/usr/bin/env bash
# Builds and runs the project's parts:
#   bash run.sh test         starts PostgreSQL, the directory stand-in and both example sites, runs the tests, stops them
#   bash run.sh client-site  serves examples/ClientSite (the business site) on app.example.test:8081
#   bash run.sh sso-site     serves examples/SsoSite (the SSO login site) on sso.example.test:8082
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
  cat ZALNERA.SSO.Service/db/schema.sql examples/data.sql | psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 5433 -U postgres -d sso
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
# site_start NAME PORT: builds examples/NAME and serves it on 127.0.0.1:PORT (nginx) through mono-fastcgi-server4
site_start() {
  local root="$PWD/examples/$1" dir="$run/$1"
  mkdir -p "$dir/tmp"
  grep -q "app.example.test" /etc/hosts || echo "127.0.0.1 app.example.test sso.example.test app.example.org" >> /etc/hosts
  dotnet build "$root/$1.csproj" -nologo -v q >/dev/null
  sed -e "s|@RUN@|$dir|g" -e "s|@PORT@|$2|g" -e "s|@FCGI@|$(($2 + 1000))|g" -e "s|@ROOT@|$root|g" examples/nginx.conf > "$dir/nginx.conf"
  TMPDIR="$dir/tmp" fastcgi-mono-server4 --applications="/:$root" --socket="tcp:127.0.0.1:$(($2 + 1000))" > "$dir/fastcgi.log" 2>&1 &
  echo $! > "$dir/fastcgi.pid"
  nginx -p "$dir" -c "$dir/nginx.conf" &
  for _ in $(seq 120); do
    [ "$(curl -s -o /dev/null -w "%{http_code}" "http://127.0.0.1:$2/")" != 502 ] && break
    sleep 0.5
  done
}
site_stop() {
  local dir="$run/$1" pid
  for pid in "$dir/nginx.pid" "$dir/fastcgi.pid"; do
    [ -f "$pid" ] && { kill "$(cat "$pid")" 2>/dev/null || true; }; rm -f "$pid"
  done
  return 0
}
case "${1:-}" in
  test)
    site_stop ClientSite; site_stop SsoSite; services stop 2>/dev/null || true
    services start
    trap 'site_stop ClientSite; site_stop SsoSite; services stop' EXIT
    site_start ClientSite 8081
    site_start SsoSite 8082
    # a large nursery: no collection during the tests, so Mono never finalizes (and racily closes) their LDAP connections
    MONO_GC_PARAMS=nursery-size=256m dotnet test Security.slnx
    bash tests/sites.sh
    ;;
  client-site|sso-site)
    # serves one example site until Ctrl-C; PostgreSQL and the directory stand-in are started unless running
    if [ "$1" = client-site ]; then site=ClientSite port=8081; else site=SsoSite port=8082; fi
    site_stop "$site"
    if [ -f "$run/ldap/slapd.pid" ] && kill -0 "$(cat "$run/ldap/slapd.pid")" 2>/dev/null; then
      trap 'site_stop $site' EXIT
    else
      services stop 2>/dev/null || true
      services start
      trap 'site_stop $site; services stop' EXIT
    fi
    site_start "$site" "$port"
    echo "serving $site on http://$([ "$site" = SsoSite ] && echo sso || echo app).example.test:$port/ (Ctrl-C stops it)"
    wait
    ;;
  *)
    echo "usage: bash run.sh test | client-site | sso-site" >&2
    exit 2
    ;;
esac
