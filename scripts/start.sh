#!/usr/bin/env bash
# Starts the server on this machine: the web portal (007, src/Program.cs) under Kestrel. The product takes the
# parent of its output folder (007_ZalmevanWebPortal/bin/Debug) for its install root, as on an installed machine;
# this script puts there what the installer would (scripts/install-root.sh): the PostgreSQL programs (the server
# sets up, starts and stops its own PostgreSQL cluster with them at first start, like the one it ships),
# config\app.config and the configuration workbooks.
# Kestrel listens where 007_ZalmevanWebPortal/appsettings.json's "Urls" says (http://localhost:5000);
# ASPNETCORE_URLS or `--urls URL` change it. Arguments go to the program.
# Microsoft's online services and the vendor hosts are reached through their stand-in (stubs/OnlineServices),
# which scripts/online-services.sh starts first (its settings in .run/online-services.env; what the product changed
# there kept in .run/online-services-state.json, from which its next start goes on) and this script stops when the
# server ends; the server reaches them through its own proxy setting, which this script sets to the stand-in's
# proxy; scripts/client-apps.sh stores the app registrations of its seed among the product's custom apps once the
# server's database is up.
#   usage: scripts/start.sh [program arguments]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
WEB="$ROOT/007_ZalmevanWebPortal"
INSTALL="$WEB/bin/Debug"

dotnet build "$WEB/ZalmevanWebPortal.csproj" -v:q -nologo
bash "$ROOT/scripts/install-root.sh" "$INSTALL"
bash "$ROOT/scripts/online-services.sh" "$ROOT/.run" --state "$ROOT/.run/online-services-state.json"
trap 'kill "$(cat "$ROOT/.run/online-services.pid")" 2>/dev/null || true' EXIT
source "$ROOT/.run/online-services.env"
# The server reaches Microsoft's hosts through its own proxy setting (set below), not through these variables; it
# hands the setting to WinHTTP through netsh, whose stand-in (stubs/netsh) keeps it in NETSH_STATE.
PROXY="$HTTPS_PROXY"
unset HTTPS_PROXY NO_PROXY
export PATH="$ROOT/stubs/netsh:$PATH" NETSH_STATE="$ROOT/.run/winhttp-proxy"
export ZalmeVan_Installation_Folder="$INSTALL"
# The in-process SharePoint stand-in keeps its sites in this file over a restart; deleting it starts it with none.
export SPO_STANDIN_STATE="$ROOT/.run/sharepoint.json"
# The in-process Active Directory stand-in (stubs/System.DirectoryServices) keeps its domain in this file likewise;
# deleting it starts the domain again from the stand-in's seed.
export AD_STANDIN_STATE="$ROOT/.run/directory.json"
# appsettings.json's "Urls" outranks ASPNETCORE_URLS, so the variable is handed on as --urls.
dotnet run --no-build --project "$WEB/ZalmevanWebPortal.csproj" -- ${ASPNETCORE_URLS:+--urls "$ASPNETCORE_URLS"} "$@" &
SERVER=$!
bash "$ROOT/scripts/client-apps.sh" "$INSTALL" || echo "start.sh: the install's app registrations were not stored; sign-in will fail" >&2
# While no proxy setting is stored, the stand-in's proxy is set as an admin sets it on the welcome page (anonymous
# until the first set-up); the server keeps it over a restart.
URL="${ASPNETCORE_URLS:-http://localhost:5000}"
URL="${URL%%;*}"
URL="${URL/\/\/[+*]:/\/\/localhost:}"
if [ ! -f "$INSTALL\\config\\essentials\\proxy.config" ]; then
    until curl -sf "$URL/health" >/dev/null || ! kill -0 "$SERVER" 2>/dev/null; do sleep 2; done
    curl -s -H 'Content-Type: application/json' -d "{\"isEnabled\":true,\"server\":\"$PROXY\"}" "$URL/api/product/settings/proxy/set" | grep -qx true ||
        echo "start.sh: the proxy setting was not stored; set it signed in (README, Proxy setting)" >&2
fi
wait "$SERVER"
