#!/usr/bin/env bash
# Stores the install's own app registrations among the product's custom apps: the AzureAppInfo table that
# AzureAppInfo.LoadClientApps reads on the type's first use, where a stored app replaces the built-in entry of the
# same name (whose client id is a placeholder). Each application of the stand-in's seed (stubs/OnlineServices) that
# names the product app the auth relay signs in with ("authRelayApp": profileRead, dirWrite, mailSend) becomes a row.
# It waits for the product's database, which the server makes at its first start, and must run before the first
# sign-in; scripts/start.sh runs it beside the server. A stored app is left as it is.
#   usage: scripts/client-apps.sh INSTALL_ROOT [SEED]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
INSTALL="$1"
SEED="${2:-${ONLINE_SEED:-$ROOT/stubs/OnlineServices/seed.json}}"
CONFIG="$INSTALL\\config\\database\\database.config"
setting() { sed -n "s/.*\"$1\": *\"\{0,1\}\([^\",]*\).*/\1/p" "$CONFIG"; }
# The product's database role and password (009 PgsqlManager).
export PGHOST=127.0.0.1 PGPASSWORD='<database-password>'
for _ in $(seq 1 600); do
    if [ -f "$CONFIG" ]; then
        export PGPORT="$(setting dbPort)" PGUSER="$(setting dbUserName)" PGDATABASE="$(setting dbName)"
        psql -qtAc "select 1 from office365_azure_app_info limit 1" >/dev/null 2>&1 && break
    fi
    sleep 1
done
psql -q -v ON_ERROR_STOP=1 -v seed="$(cat "$SEED")" <<'SQL'
insert into office365_azure_app_info (tenant_id, client_id, name, access_point, is_admin_consent, to_persist, is_client_app)
select '00000000-0000-0000-0000-000000000000', a->>'appId', a->>'authRelayApp', 'https://graph.microsoft.com/.default',
       a->>'authRelayApp' = 'dirWrite', true, false
from json_array_elements((:'seed')::json->'tenants') t, json_array_elements(t->'applications') a
where a->>'authRelayApp' is not null
on conflict do nothing;
SQL
