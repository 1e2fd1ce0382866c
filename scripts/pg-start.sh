#!/usr/bin/env bash
# Starts a PostgreSQL for the server and the tests on this machine.
# The code reads its database settings from the Database plugin's settings file (PgsqlManager.LoadSettings);
# without that file it uses port 40000, user "zalmevan", database "productone" on localhost. This script starts
# a cluster on that port with that role; the database itself is created by the code at first start
# (PgsqlManager.CreateDatabase), as on an installed machine.
#   usage: scripts/pg-start.sh [start|stop|status]
#   env:   PG_PORT (40000)  PG_DATA (/tmp/zalmevan-pgdata)  PG_ROLE (zalmevan)
set -euo pipefail
PG_PORT="${PG_PORT:-40000}"
PG_DATA="${PG_DATA:-/tmp/zalmevan-pgdata}"
PG_ROLE="${PG_ROLE:-zalmevan}"
ACTION="${1:-start}"

bindir() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1; }
if [ -z "$(bindir)" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
BIN="$(bindir)"
# The server refuses to run as root: run it as the postgres user.
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi; }

case "$ACTION" in
stop)   as_pg "'$BIN/pg_ctl' -D '$PG_DATA' -m fast stop" || true; exit 0 ;;
status) as_pg "'$BIN/pg_ctl' -D '$PG_DATA' status"; exit $? ;;
esac

if [ ! -s "$PG_DATA/PG_VERSION" ]; then
    mkdir -p "$PG_DATA"
    [ "$(id -u)" = 0 ] && chown postgres:postgres "$PG_DATA"
    # Local connections only, without password (the code's password setting is not checked here).
    as_pg "'$BIN/initdb' -D '$PG_DATA' -U postgres -A trust -E UTF8 --no-locale" >/dev/null
fi
if ! as_pg "'$BIN/pg_ctl' -D '$PG_DATA' status" >/dev/null 2>&1; then
    as_pg "'$BIN/pg_ctl' -D '$PG_DATA' -w -l '$PG_DATA/server.log' -o \"-p $PG_PORT -k /tmp -c listen_addresses=localhost\" start" >/dev/null
fi
# The role the code connects as; it creates its database itself, so it may create databases.
as_pg "'$BIN/psql' -h localhost -p $PG_PORT -U postgres -d postgres -v ON_ERROR_STOP=1 -qtAc \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$PG_ROLE') THEN CREATE ROLE \\\"$PG_ROLE\\\" LOGIN SUPERUSER; END IF; END\\\$\\\$\""
echo "PostgreSQL on localhost:$PG_PORT (data $PG_DATA, role $PG_ROLE)"
