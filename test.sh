#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything and runs the tests under Xvfb.
# Extra arguments go to the xunit console runner (e.g. -method NAME).
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-complete xvfb xauth iproute2 gcc >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth iproute2 gcc >/dev/null
fi
dotnet build EDManager.sln -nologo -v q
PACKAGES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
export MONO_IOMAP=all
xvfb-run -a mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/EDManager.Tests.dll -noshadow -xml tests/bin/results.xml "$@"
