#!/usr/bin/env bash
# Puts this machine's Chromium where the product looks for the headless Chrome that it ships as its export engine:
# the folder "<install root>\tools\exportEngine" (ChromeEngine.ChromeBinaryPath; the code builds its paths with "\",
# which Linux keeps in the name), with a link for each name that ChromeEngine starts there: export-engine.exe (the
# export's remote instance) and export-engine (GenerateInstant, the mail template preview). Installs Chromium when
# the machine has none. Chromium names its processes after the program file it runs from, so the links point at
# a hard link "export-engine" beside the Chromium program: the engine's processes then carry the name that the
# product's process checks look for (ChromeEngine.KillAllProcess, SystemResourceChecker).
#   usage: scripts/export-engine.sh [INSTALL_ROOT]   (with no INSTALL_ROOT it only installs Chromium)
set -euo pipefail
LIB=/usr/lib/chromium
if [ ! -x "$LIB/chromium" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq && apt-get install -y -qq chromium >/dev/null
fi
ENGINE="$LIB/export-engine"
ln -f "$LIB/chromium" "$ENGINE" 2>/dev/null || ENGINE="$LIB/chromium"
[ $# -gt 0 ] || exit 0
DIR="$1\\tools\\exportEngine"
mkdir -p "$DIR"
for name in export-engine.exe export-engine; do
    ln -sf "$ENGINE" "$DIR/$name"
done
