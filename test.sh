#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything and runs the tests under Xvfb.
# Extra arguments go to the xunit console runner (e.g. -method NAME).
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-complete xvfb xauth iproute2 gcc fp-utils >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth iproute2 gcc fp-utils >/dev/null
fi
dotnet build EDManager.sln -nologo -v q
PACKAGES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
# The runner runs the tests in its own application domain (-noappdomain): Mono's unload of a test
# domain can hang on a device thread still waiting for a device. So the runner is copied beside
# the tests' config, which it then reads as its own. Such a thread can also keep the process from
# ending, so the runner is stopped once it has written its results.
RUNNER=tests/bin/runner
RESULTS=tests/bin/results.xml
mkdir -p "$RUNNER"
cp "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/"* "$RUNNER/"
cp tests/bin/Debug/net48/EDManager.Tests.dll.config "$RUNNER/xunit.console.exe.config"
rm -f "$RESULTS"
export MONO_IOMAP=all
xvfb-run -a mono "$RUNNER/xunit.console.exe" \
  tests/bin/Debug/net48/EDManager.Tests.dll -noappdomain -noshadow -xml "$RESULTS" "$@" &
RUN=$!
while kill -0 "$RUN" 2>/dev/null && ! grep -qs '</assemblies>' "$RESULTS"; do sleep 1; done
for n in $(seq 10); do kill -0 "$RUN" 2>/dev/null && sleep 1; done
pkill -KILL -P "$RUN" 2>/dev/null || true
wait "$RUN" 2>/dev/null || true
grep -qs '</assemblies>' "$RESULTS" && ! grep -qE '(failed|errors)="[1-9]' "$RESULTS"
