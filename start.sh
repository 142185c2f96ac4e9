#!/usr/bin/env bash
# Builds if needed and starts EDManager (under Xvfb when there is no display).
set -euo pipefail
cd "$(dirname "$0")"
[ -f 001_EDManager/bin/Debug/net48/EDManager.exe ] || dotnet build EDManager.sln -nologo -v q
export MONO_IOMAP=all
cd 001_EDManager/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono EDManager.exe; else exec xvfb-run -a mono EDManager.exe; fi
