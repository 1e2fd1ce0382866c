#!/usr/bin/env bash
# Starts the server on this machine: the web portal (007, src/Program.cs) under Kestrel. The product takes the
# parent of its output folder (007_ZalmevanWebPortal/bin/Debug) for its install root, as on an installed machine;
# this script puts there what the installer would: the PostgreSQL programs (scripts/pgsql-bin.sh; the server
# sets up, starts and stops its own PostgreSQL cluster with them at first start, like the one it ships) and
# config\app.config (007_ZalmevanWebPortal/app.config) when there is none yet.
# Kestrel listens where 007_ZalmevanWebPortal/appsettings.json's "Urls" says (http://localhost:5000);
# ASPNETCORE_URLS or `--urls URL` change it. Arguments go to the program.
#   usage: scripts/start.sh [program arguments]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
WEB="$ROOT/007_ZalmevanWebPortal"
INSTALL="$WEB/bin/Debug"

dotnet build "$WEB/ZalmevanWebPortal.csproj" -v:q -nologo
bash "$ROOT/scripts/pgsql-bin.sh" "$INSTALL"
mkdir -p "$INSTALL\\config"
[ -f "$INSTALL\\config\\app.config" ] || cp "$WEB/app.config" "$INSTALL\\config\\app.config"
# The product's encrypted XLS/JSON configuration is not in this source: its development layout (plain files) is used.
touch "$INSTALL\\config\\essentials\\skip_XLSDecryption.txt"
export ZalmeVan_Installation_Folder="$INSTALL"
exec dotnet run --no-build --project "$WEB/ZalmevanWebPortal.csproj" -- "$@"
