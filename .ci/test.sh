#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono (with an X display).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :97 -screen 0 1920x1200x24 >/dev/null 2>&1 &
    XVFB_PID=$!
    trap 'kill $XVFB_PID' EXIT
    export DISPLAY=:97
    sleep 2
fi
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/bin/Debug/Tests.dll -noshadow -parallel none | tee /tmp/xunit-out.txt
rc=${PIPESTATUS[0]}
set -e
total=$(grep -o 'Total: [0-9]*' /tmp/xunit-out.txt | tail -1 | grep -o '[0-9]*' || echo 0)
failed=$(grep -o 'Failed: [0-9]*' /tmp/xunit-out.txt | tail -1 | grep -o '[0-9]*' || echo 0)
skipped=$(grep -o 'Skipped: [0-9]*' /tmp/xunit-out.txt | tail -1 | grep -o '[0-9]*' || echo 0)
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
exit $rc
