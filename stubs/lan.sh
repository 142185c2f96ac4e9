#!/usr/bin/env bash
# Stand-in: the program's LAN with Ethernet-to-serial devices on it. Makes a private test LAN
# on this machine (never a real network): bridge edbr0 = 10.77.0.1/24 and, for device i, the
# network namespace ednsI with a veth into the bridge, address 10.77.0.(10+i)/24, MAC
# 00:0a:4f:00:00:<i in hex>, lo up, default route via 10.77.0.1, running one device stand-in
# (stubs/EDDeviceSim). See shared stand-ins.md, "The test LAN". Needs root and iproute2.
#
#   lan.sh up N     clean what an earlier run left, make the LAN with devices 1..N, return when
#                   each answers http://10.77.0.(10+i):9000/description.xml
#   lan.sh add I    one more device I on the LAN that is up
#   lan.sh del I    stop device I and remove its namespace
#   lan.sh down     stop the devices this script started (pid files) and remove what it made
#   lan.sh status   the devices, their pids and addresses
#   lan.sh crash I TEXT   device I broadcasts the crash report TEXT (EDDeviceSim --crash)
#
# Environment: EDLAN_DIR state folder (pid files, logs; default /tmp/edlan); EDLAN_SIM the
# simulator's .exe; per device I: EDLAN_MODEL_I, EDLAN_PORTS_I, EDLAN_FW_I, EDLAN_FWTYPE_I,
# EDLAN_NAME_I, EDLAN_IOLINES_I (IO lines, default 8), and EDLAN_EXTRA_OPTS_I (more simulator
# options, split on spaces); EDLAN_NS the namespaces' name prefix (default edns).
# Devices cycle through the models ED-204 (4 ports), ED-008 (8), ED-004 (4), ED-038 (2).
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
STATE="${EDLAN_DIR:-/tmp/edlan}"
SIM="${EDLAN_SIM:-$HERE/EDDeviceSim/bin/Debug/net48/EDDeviceSim.exe}"
BR=edbr0
NS="${EDLAN_NS:-edns}"
NET=10.77.0
MODELS=(ED-204 ED-008 ED-004 ED-038)
declare -A PORTS=([ED-204]=4 [ED-008]=8 [ED-004]=4 [ED-038]=2)
declare -A FW=([ED-204]=3.10 [ED-008]=2.4 [ED-004]=3.10 [ED-038]=1.7)
declare -A FWTYPE=([ED-204]=S [ED-008]=T [ED-004]=S [ED-038]=T)

die() { echo "lan.sh: $*" >&2; exit 1; }

need() {
  [ "$(id -u)" = 0 ] || die "needs root"
  local tool
  for tool in ip curl setsid mono; do command -v "$tool" >/dev/null || die "needs $tool"; done
}

ipv6_off() { sysctl -qw "net.ipv6.conf.$1.disable_ipv6=1" 2>/dev/null || true; }

# The pid in device I's pid file when that process is still our simulator, else nothing.
sim_pid() {
  local f="$STATE/dev$1.pid" pid
  [ -f "$f" ] || return 0
  pid="$(cat "$f")"
  if [ -n "$pid" ] && [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' <"/proc/$pid/cmdline" | grep -q EDDeviceSim; then
    echo "$pid"
  fi
}

# Stops the given pids together: SIGTERM, up to 3 s, then SIGKILL (mono takes about 1 s).
stop_pids() {
  local pid n alive
  [ "$#" -gt 0 ] || return 0
  for pid in "$@"; do kill "$pid" 2>/dev/null || true; done
  for n in $(seq 30); do
    alive=""
    for pid in "$@"; do kill -0 "$pid" 2>/dev/null && alive=1; done
    [ -n "$alive" ] || return 0
    sleep 0.1
  done
  for pid in "$@"; do kill -9 "$pid" 2>/dev/null || true; done
}

# Device I's simulators: the pid file's, and any of an earlier run whose pid file is gone
# (only this script starts processes in the ednsI namespaces).
dev_pids() {
  local i="$1" ns="$NS$1" pid
  sim_pid "$i"
  if ip netns list | awk '{print $1}' | grep -qx "$ns"; then
    for pid in $(ip netns pids "$ns" 2>/dev/null); do
      if tr '\0' ' ' <"/proc/$pid/cmdline" 2>/dev/null | grep -q EDDeviceSim; then echo "$pid"; fi
    done
  fi
}

dev_down() {
  local i="$1" ns="$NS$1"
  stop_pids $(dev_pids "$i" | sort -u)
  rm -f "$STATE/dev$i.pid"
  if ip netns list | awk '{print $1}' | grep -qx "$ns"; then ip netns del "$ns"; fi
  ip link del "edveth$i" 2>/dev/null || true
}

dev_up() {
  local i="$1" ns="$NS$1" ip="$NET.$((10 + $1))" mac model v
  [ "$i" -ge 1 ] && [ "$i" -le 240 ] || die "device number must be 1..240"
  ip link show "$BR" >/dev/null 2>&1 || die "no $BR: run 'lan.sh up N' first"
  mac="$(printf '00:0a:4f:00:00:%02x' "$i")"
  v="EDLAN_MODEL_$i"; model="${!v:-${MODELS[$(((i - 1) % ${#MODELS[@]}))]}}"
  local vp="EDLAN_PORTS_$i" vf="EDLAN_FW_$i" vt="EDLAN_FWTYPE_$i" vn="EDLAN_NAME_$i" vx="EDLAN_EXTRA_OPTS_$i" vio="EDLAN_IOLINES_$i"
  local ports="${!vp:-${PORTS[$model]:-4}}" fw="${!vf:-${FW[$model]:-1.0}}" fwtype="${!vt:-${FWTYPE[$model]:-S}}"
  local name="${!vn:-edsim-$i}"
  local -a extra=()
  [ -z "${!vx:-}" ] || read -r -a extra <<<"${!vx}"

  ip netns add "$ns"
  ip link add "edveth$i" type veth peer name "edvp$i"
  ip link set "edvp$i" netns "$ns"
  ipv6_off "edveth$i"
  ip link set "edveth$i" master "$BR" up
  ip netns exec "$ns" sysctl -qw net.ipv6.conf.all.disable_ipv6=1 net.ipv6.conf.default.disable_ipv6=1 2>/dev/null || true
  ip -n "$ns" link set "edvp$i" name eth0
  ip -n "$ns" link set eth0 address "$mac"
  ip -n "$ns" addr add "$ip/24" dev eth0
  ip -n "$ns" link set lo up
  ip -n "$ns" link set eth0 up
  ip -n "$ns" route add default via "$NET.1"

  # setsid: the simulator outlives this script's session; ip netns exec execs mono, so $! is
  # the simulator's own pid.
  setsid ip netns exec "$ns" mono "$SIM" --ip "$ip" --mac "$mac" --model "$model" --name "$name" \
    --ports "$ports" --fw "$fw" --fwtype "$fwtype" --iolines "${!vio:-8}" ${extra[@]+"${extra[@]}"} \
    >"$STATE/dev$i.log" 2>&1 </dev/null &
  echo $! >"$STATE/dev$i.pid"
  echo "device $i: $ns $ip $mac $model ports $ports io ${!vio:-8} fw $fw$fwtype pid $!"
}

# Waits until device I answers HTTP on the configuration port (at most 30 s); a device started
# in upgrade mode (--upgrade-mode in EDLAN_EXTRA_OPTS_I) has no HTTP, so it is not waited for.
dev_wait() {
  local i="$1" ip="$NET.$((10 + $1))" n vx="EDLAN_EXTRA_OPTS_$1"
  [[ " ${!vx:-} " != *" --upgrade-mode "* ]] || return 0
  for n in $(seq 150); do
    if curl -s -o /dev/null -m 2 "http://$ip:9000/description.xml"; then return 0; fi
    if [ -z "$(sim_pid "$i")" ]; then
      cat "$STATE/dev$i.log" >&2 || true
      die "device $i exited"
    fi
    sleep 0.2
  done
  cat "$STATE/dev$i.log" >&2 || true
  die "device $i does not answer http://$ip:9000/description.xml"
}

build_sim() {
  if [ -z "${EDLAN_SIM:-}" ] && [ ! -f "$SIM" ]; then
    dotnet build "$HERE/EDDeviceSim/EDDeviceSim.csproj" -nologo -v q >&2
  fi
  [ -f "$SIM" ] || die "no simulator at $SIM"
}

lan_down() {
  local f ns i devices=""
  for f in "$STATE"/dev*.pid; do
    [ -e "$f" ] || continue
    f="${f##*/dev}"
    devices="$devices ${f%.pid}"
  done
  for ns in $(ip netns list | awk '{print $1}' | grep -E "^$NS[0-9]+\$" || true); do
    devices="$devices ${ns#$NS}"
  done
  devices="$(echo $devices | tr ' ' '\n' | sort -un)"
  stop_pids $(for i in $devices; do dev_pids "$i"; done | sort -u)
  for i in $devices; do dev_down "$i"; done
  ip link del "$BR" 2>/dev/null || true
}

lan_up() {
  local n="$1" i
  [[ "$n" =~ ^[0-9]+$ ]] && [ "$n" -ge 1 ] && [ "$n" -le 240 ] || die "usage: lan.sh up N (1..240)"
  build_sim
  lan_down
  mkdir -p "$STATE"
  ip link add "$BR" type bridge
  ipv6_off "$BR"
  ip addr add "$NET.1/24" dev "$BR"
  ip link set "$BR" up
  for i in $(seq "$n"); do dev_up "$i"; done
  for i in $(seq "$n"); do dev_wait "$i"; done
  echo "LAN up: $BR $NET.1/24, $n device(s); state in $STATE"
}

case "${1:-}" in
  up) need; lan_up "${2:-}" ;;
  down) need; lan_down; echo "LAN down" ;;
  add)
    need; [[ "${2:-}" =~ ^[0-9]+$ ]] || die "usage: lan.sh add I"
    build_sim; mkdir -p "$STATE"; dev_down "$2"; dev_up "$2"; dev_wait "$2" ;;
  del) need; [[ "${2:-}" =~ ^[0-9]+$ ]] || die "usage: lan.sh del I"; dev_down "$2" ;;
  crash)
    need; [[ "${2:-}" =~ ^[0-9]+$ ]] && [ -n "${3:-}" ] || die "usage: lan.sh crash I TEXT"
    [ -n "$(sim_pid "$2")" ] || die "device $2 is not running"
    ip netns exec "$NS$2" mono "$SIM" --ip "$NET.$((10 + $2))" --mac "$(printf '00:0a:4f:00:00:%02x' "$2")" --crash "$3" ;;
  status)
    ip -br addr show "$BR" 2>/dev/null || echo "no $BR"
    for ns in $(ip netns list | awk '{print $1}' | grep -E "^$NS[0-9]+\$" || true); do
      i="${ns#$NS}"
      echo "$ns pid=$(sim_pid "$i") $(ip -n "$ns" -br addr show eth0 2>/dev/null)"
    done ;;
  *) echo "usage: lan.sh up N | add I | del I | down | status | crash I TEXT" >&2; exit 2 ;;
esac
