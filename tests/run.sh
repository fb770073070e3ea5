#!/usr/bin/env bash
# Builds the solution and runs the tests under mono; ends with "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
dotnet build PELRAVEL.slnx -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all mono "$runner" tests/bin/Debug/Tests.dll -noshadow > /tmp/pelravel-tests.out 2>&1
rc=$?
cat /tmp/pelravel-tests.out
line=$(grep -E "Tests? +Total:" /tmp/pelravel-tests.out | tail -n 1)
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
