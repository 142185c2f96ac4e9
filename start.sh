#!/usr/bin/env bash
# Builds, brings the test LAN up with its device stand-ins (stubs/lan.sh; EDLAN_DEVICES,
# default 3), starts EDManager (under Xvfb when there is no display) and takes the LAN down when
# the program exits. The program's app.config points its device search (DiscoveryAddress) at the
# LAN's broadcast address 10.77.0.255.
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$(pwd)"
dotnet build EDManager.sln -nologo -v q
bash stubs/lan.sh up "${EDLAN_DEVICES:-3}"
trap 'bash "$ROOT/stubs/lan.sh" down' EXIT
export MONO_IOMAP=all
cd 001_EDManager/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then mono EDManager.exe; else xvfb-run -a mono EDManager.exe; fi
