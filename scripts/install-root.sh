#!/usr/bin/env bash
# Lays out an install root as the installer would: the PostgreSQL programs (scripts/pgsql-bin.sh), the export
# engine (scripts/export-engine.sh),
# config\app.config (007_ZalmevanWebPortal/config/app.config) when there is none yet, and the configuration
# (workbooks, mail templates) of 007_ZalmevanWebPortal/config/<plugin>/. The code names a plugin's folder "<root>\config\<plugin>"
# and a file or folder in it with "/", so each goes into the folder of that name (Linux keeps the "\"); a file
# or folder that the code names with "\" (the HowTo workbooks) is also put beside it under the name "<plugin>\<name>". The folders of custom
# and portal dashboards and of default workflows start empty. The folders of a plugin's lib are named with "\" down to
# the last one ("<plugin>\lib\TeamsBot\Branding/color-icon.png"), so each is also put under that name. PowerShell reads
# "\" as "/" off Windows, so a file that the in-process PowerShell writes into a plugin's folder (Export-Clixml of the
# AD credential) goes into config/<plugin>, which is made too.
# The product's release configuration is encrypted; this source ships its development layout (plain
# workbooks), which the marker config\essentials\skip_XLSDecryption.txt selects.
#   usage: scripts/install-root.sh INSTALL_ROOT
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
INSTALL="$1"
bash "$ROOT/scripts/pgsql-bin.sh" "$INSTALL"
bash "$ROOT/scripts/export-engine.sh" "$INSTALL"
mkdir -p "$INSTALL\\config\\essentials"
[ -f "$INSTALL\\config\\app.config" ] || cp "$ROOT/007_ZalmevanWebPortal/config/app.config" "$INSTALL\\config\\app.config"
touch "$INSTALL\\config\\essentials\\skip_XLSDecryption.txt"
for dir in "$ROOT"/007_ZalmevanWebPortal/config/*/; do
    plugin="$(basename "$dir")"
    mkdir -p "$INSTALL/config/$plugin"
    mkdir -p "$INSTALL\\config\\$plugin/CustomDashboards" "$INSTALL\\config\\$plugin/management/WorkflowJson" "$INSTALL\\config\\$plugin/management/portal"
    cp -r "$dir". "$INSTALL\\config\\$plugin/"
    for file in "$dir"*; do [ -f "$file" ] && cp "$file" "$INSTALL\\config\\$plugin\\$(basename "$file")"; done
    if [ -d "$dir"HowTo ]; then mkdir -p "$INSTALL\\config\\$plugin\\HowTo"; cp -r "$dir"HowTo/. "$INSTALL\\config\\$plugin\\HowTo/"; fi
    for sub in "$dir"lib/*/*/; do
        [ -d "$sub" ] || continue
        rel="${sub#"$dir"}"; rel="${rel%/}"; mkdir -p "$INSTALL\\config\\$plugin\\${rel//\//\\}"
        cp -r "$sub". "$INSTALL\\config\\$plugin\\${rel//\//\\}/"
    done
done
