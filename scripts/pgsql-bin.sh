#!/usr/bin/env bash
# Puts this machine's PostgreSQL where the product looks for the PostgreSQL that it ships: the folder
# "<install root>\pgsql\bin" (the code builds its paths with "\", which Linux keeps in the name), with one
# link per program that the code runs (initdb.exe, pg_ctl.exe, ...) to stubs/pgsql/pgsql-bin. Installs
# PostgreSQL when the machine has none.
#   usage: scripts/pgsql-bin.sh INSTALL_ROOT
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
if ! ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
BIN="$1\\pgsql\\bin"
mkdir -p "$BIN"
for p in initdb pg_ctl psql pg_dump pg_restore pg_upgrade pg_resetwal; do
    ln -sf "$ROOT/stubs/pgsql/pgsql-bin" "$BIN/$p.exe"
done
