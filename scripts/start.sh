#!/usr/bin/env bash
# Starts the server on this machine: PostgreSQL through scripts/pg-start.sh (which installs and starts it
# only when it is not running), then the web portal (007, src/Program.cs) under Kestrel with `dotnet run`.
# Kestrel listens where 007_ZalmevanWebPortal/appsettings.json's "Urls" says (http://localhost:5000);
# ASPNETCORE_URLS or `--urls URL` change it. Arguments go to the program.
#   usage: scripts/start.sh [program arguments]
# The server connects to localhost:40000 as role zalmevan, database productone (its defaults when it has no
# database settings file; it creates the database at first start), which is what pg-start.sh serves.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"

bash "$ROOT/scripts/pg-start.sh" start
exec dotnet run --project "$ROOT/007_ZalmevanWebPortal/ZalmevanWebPortal.csproj" -- "$@"
