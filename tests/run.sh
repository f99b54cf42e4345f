#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, and runs the tests under Mono in a virtual
# display, with a HOME of their own for Mono's registry.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DirectConnect.Tests.csproj -nologo -v quiet
home=$(mktemp -d)
status=0
HOME=$home xvfb-run -a -s "-screen 0 1024x768x24" \
    mono bin/Debug/net48/xunit.console.exe bin/Debug/net48/DirectConnect.Tests.dll -noappdomain -verbose \
    | tee "$home/out.txt" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: [0-9]*, Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3/p' "$home/out.txt" |
    { read -r total failed skipped && echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"; } || true
rm -rf "$home"
exit $status
