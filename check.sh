#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono inside a network namespace whose only interface
# is loopback (there the host name resolves to 127.0.0.1, the listeners' address setting), with
# Xvfb for the window tests. Ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build NX.slnx -nologo -v q -clp:ErrorsOnly
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
out=$(mktemp -d)
set +e
unshare -n bash -c 'ip link set lo up && cd NXTests/bin/Debug/net48 &&
  HOME="$1" MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x1100x24" mono "$2" NXTests.dll -parallel none -noshadow -xml "$1/results.xml"' _ "$out" "$runner"
rc=$?
set -e
count() { grep -o "result=\"$1\"" "$out/results.xml" 2>/dev/null | wc -l || true; }
passed=$(count Pass)
failed=$(count Fail)
rm -rf "$out"
echo "$passed passed, $failed failed"
[ "$rc" = 0 ] && [ "$failed" = 0 ] && [ "$passed" -gt 0 ]
