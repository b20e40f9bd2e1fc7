#!/usr/bin/env bash
# Stand-in for the directory (AD and the LDAP server): starts OpenLDAP's slapd on 127.0.0.1:PORT with the
# test users of users.ldif in a fresh database under DATA_DIR, or stops it by its PID.
# Usage: slapd.sh start DATA_DIR [PORT]   |   slapd.sh stop DATA_DIR
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data="$(mkdir -p "$2" && cd "$2" && pwd)"
case "$1" in
  start)
    rm -rf "$data"/*
    sed -e "s|@DIR@|$here|g" -e "s|@DATA@|$data|g" "$here/slapd.conf" > "$data/slapd.conf"
    # pwdLastSet of the users marked NOW is set to the current time (Windows file time)
    now=$(( ($(date +%s) + 11644473600) * 10000000 ))
    sed "s|@NOW@|$now|g" "$here/users.ldif" | slapadd -q -f "$data/slapd.conf"
    slapd -f "$data/slapd.conf" -h "ldap://127.0.0.1:${3:-3389}/"
    for _ in $(seq 50); do [ -s "$data/slapd.pid" ] && break; sleep 0.1; done
    ;;
  stop)
    [ -f "$data/slapd.pid" ] && kill "$(cat "$data/slapd.pid")" || true
    ;;
esac
