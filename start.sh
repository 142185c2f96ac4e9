#!/usr/bin/env bash
# Builds, brings the test LAN up with its device stand-ins (stubs/lan.sh; EDLAN_DEVICES,
# default 3), starts EDManager (under Xvfb when there is no display) and takes the LAN down when
# the program exits. The built EDManager.exe.config points the device search (DiscoveryAddress)
# at the LAN's broadcast address 10.77.0.255. The update stand-in (stubs/update/update.sh) serves
# on the LAN too, and the same config's UpdateUrl points at it.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-complete xvfb xauth iproute2 gcc fp-utils >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth iproute2 gcc fp-utils >/dev/null
fi
ROOT="$(pwd)"
dotnet build EDManager.sln -nologo -v q
bash stubs/lan.sh up "${EDLAN_DEVICES:-3}"
trap 'bash "$ROOT/stubs/update/update.sh" down; bash "$ROOT/stubs/lan.sh" down' EXIT
bash stubs/update/update.sh up
export MONO_IOMAP=all
cd EDManager/bin/Debug/net48
sed -i -e 's|<add key="UpdateUrl" value="[^"]*" />|<add key="UpdateUrl" value="http://10.77.0.1:8080/update.json" />|' \
  -e 's|<add key="DiscoveryAddress" value="[^"]*" />|<add key="DiscoveryAddress" value="10.77.0.255" />|' EDManager.exe.config
if [ -n "${DISPLAY:-}" ]; then mono EDManager.exe; else xvfb-run -a mono EDManager.exe; fi
