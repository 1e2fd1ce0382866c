#!/usr/bin/env bash
# Starts the stand-in for Microsoft's online services and the vendor hosts (stubs/OnlineServices) in the
# background and writes what a client of it needs to FOLDER/online-services.env: HTTPS_PROXY (its proxy, for
# Microsoft's hosts), NO_PROXY, SSL_CERT_FILE (the machine's roots, or those SSL_CERT_FILE names, plus the stand-in's
# authority, new at each start) and the product's UrlConfig settings for the vendor hosts. Its process id goes to
# FOLDER/online-services.pid (a stand-in left from an earlier start is stopped first), its log beside it.
# Ports: ONLINE_HTTP_PORT (vendor hosts, 5100), ONLINE_PROXY_PORT (5180), ONLINE_TLS_PORT (5143); ONLINE_SEED
# names another seed file. With --state FILE the stand-in saves what the product changed there to FILE and starts
# from FILE when it is present (else from the seed); without it, each start begins from the seed and nothing is saved.
#   usage: scripts/online-services.sh FOLDER [--state FILE]
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$1"
STATE=("${@:2}")
HTTP_PORT="${ONLINE_HTTP_PORT:-5100}"
PROXY_PORT="${ONLINE_PROXY_PORT:-5180}"
TLS_PORT="${ONLINE_TLS_PORT:-5143}"
OUT="$ROOT/stubs/OnlineServices/bin/Debug/net10.0"
mkdir -p "$RUN"
dotnet build "$ROOT/stubs/OnlineServices/OnlineServices.csproj" -v:q -nologo >/dev/null
if [ -f "$RUN/online-services.pid" ]; then
    kill "$(cat "$RUN/online-services.pid")" 2>/dev/null || true
    sleep 1
fi
rm -f "$RUN/authority.pem"
nohup dotnet "$OUT/OnlineServices.dll" --seed "${ONLINE_SEED:-$OUT/seed.json}" "${STATE[@]}" --ca-out "$RUN/authority.pem" \
    --http "$HTTP_PORT" --proxy "$PROXY_PORT" --tls "$TLS_PORT" >"$RUN/online-services.log" 2>&1 &
echo $! >"$RUN/online-services.pid"
for _ in $(seq 1 100); do
    [ -s "$RUN/authority.pem" ] && (exec 3<>"/dev/tcp/127.0.0.1/$PROXY_PORT") 2>/dev/null && break
    sleep 0.2
done
ROOTS="${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}"
[ "$ROOTS" = "$RUN/ca-bundle.pem" ] && ROOTS=/etc/ssl/certs/ca-certificates.crt
{ cat "$ROOTS"; echo; cat "$RUN/authority.pem"; echo; } >"$RUN/ca-bundle.pem.new" && mv "$RUN/ca-bundle.pem.new" "$RUN/ca-bundle.pem"
cat >"$RUN/online-services.env" <<ENV
export HTTPS_PROXY=http://localhost:$PROXY_PORT
export NO_PROXY=localhost,127.0.0.1
export SSL_CERT_FILE=$RUN/ca-bundle.pem
export UrlConfig__hostURL=http://localhost:$HTTP_PORT/site/
export UrlConfig__authHostUrl=http://localhost:$HTTP_PORT/authhost/
export UrlConfig__licenseHostUrl=http://localhost:$HTTP_PORT/licensehost/
export UrlConfig__aiHostUrl=http://localhost:$HTTP_PORT/aihost
ENV
