#!/usr/bin/env bash
# Stand-in: the vendor's update server that UpdateUrl names. Serves, on the test LAN's bridge
# (http://10.77.0.1:8080/, lan.sh up first), update.json in the format edUpdateInfo
# (cytaVel/src/BoostIoUtil.cs) reads, the firmware archive its "firmware" url names (a zip
# with one ED-<code>-FW<maj>.<min><type>.efw placeholder image per name in "versions") and the
# setup archive its "boost.io" url names (Setup.exe built from Setup.cs, which only logs that it
# ran to $EDLAN_DIR/update/setup.log: the installer is not rebuilt), with python3's http.server.
# The archives are made here at each start. See shared stand-ins.md, "Update stand-in".
#
#   update.sh up     make the files in $EDLAN_DIR/update/www and start the server
#   update.sh down   stop the server this script started (pid file)
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
STATE="${EDLAN_DIR:-/tmp/edlan}/update"
URL=http://10.77.0.1:8080/update.json

die() { echo "update.sh: $*" >&2; exit 1; }

server_down() {
  local pid
  [ -f "$STATE/server.pid" ] || return 0
  pid="$(cat "$STATE/server.pid")"
  if [ -n "$pid" ] && tr '\0' ' ' <"/proc/$pid/cmdline" 2>/dev/null | grep -q http.server; then
    kill "$pid" 2>/dev/null || true
    for n in $(seq 30); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
  rm -f "$STATE/server.pid"
}

server_up() {
  ip addr show edbr0 2>/dev/null | grep -q '10\.77\.0\.1/' || die "no 10.77.0.1: run 'lan.sh up N' first"
  server_down
  rm -rf "$STATE/www"
  mkdir -p "$STATE/www"
  cp "$HERE/update.json" "$STATE/www/"
  # The installer stand-in (Setup.cs), for the version update.json offers; it logs to setup.log.
  sed -e "s|@VERSION@|$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["boost.io"]["version"])' "$HERE/update.json")|" \
    -e "s|@LOG@|$STATE/setup.log|" "$HERE/Setup.cs" >"$STATE/Setup.cs"
  mcs -nologo -out:"$STATE/Setup.exe" "$STATE/Setup.cs" >&2
  python3 - "$STATE/www" "$STATE/Setup.exe" <<'PY'
import json, os, sys, zipfile
from urllib.parse import urlparse
www = sys.argv[1]
info = json.load(open(os.path.join(www, "update.json")))
def archive(url):
    return zipfile.ZipFile(os.path.join(www, os.path.basename(urlparse(url).path)), "w")
with archive(info["firmware"]["url"]) as z:
    for name in info["firmware"]["versions"]:
        z.writestr(name + ".efw", "placeholder firmware image " + name + "\n")
with archive(info["boost.io"]["url"]) as z:
    z.write(sys.argv[2], "Setup.exe")
PY
  # setsid: the server outlives this script's session; $! is the server's own pid.
  setsid python3 -m http.server 8080 --bind 10.77.0.1 --directory "$STATE/www" \
    >"$STATE/server.log" 2>&1 </dev/null &
  echo $! >"$STATE/server.pid"
  for n in $(seq 50); do
    if curl -s -o /dev/null -m 2 "$URL"; then echo "update server up: $URL"; return 0; fi
    sleep 0.2
  done
  cat "$STATE/server.log" >&2 || true
  die "no answer at $URL"
}

case "${1:-}" in
  up) server_up ;;
  down) server_down; echo "update server down" ;;
  *) echo "usage: update.sh up | down" >&2; exit 2 ;;
esac
