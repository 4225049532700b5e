#!/usr/bin/env bash
# ./build.sh        builds the native stand-ins (stubs/*/Makefile) and every project of Backend.slnx
# ./build.sh test   then runs every test assembly (tests/*/bin/Debug/net48/*.Tests.dll) under Mono
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
for mk in stubs/*/Makefile; do [ -f "$mk" ] && { make -s -C "$(dirname "$mk")" || exit 1; }; done
dotnet build Backend.slnx -nologo -v q -clp:ErrorsOnly || exit 1
[ "${1:-}" = test ] || exit 0
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Windows Forms code (014's client reads Form.ActiveForm) needs an X display: give it Xvfb when there is none.
xvfb=""; [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null && xvfb="xvfb-run -a"
passed=0; failed=0; rc=0
for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
  out=$(cd "$(dirname "$dll")" && $xvfb mono "$runner" "$(basename "$dll")" -noshadow -parallel none 2>&1); r=$?
  echo "$out"
  sum=$(echo "$out" | grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' | tail -1)
  t=$(echo "$sum" | sed -E 's/Total: ([0-9]+).*/\1/'); e=$(echo "$sum" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
  f=$(echo "$sum" | sed -E 's/.*Failed: ([0-9]+).*/\1/'); s=$(echo "$sum" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
  if [ -z "$sum" ]; then rc=1; failed=$((failed+1)); continue; fi
  passed=$((passed+t-f-s)); failed=$((failed+f+e)); [ $r -eq 0 ] || rc=1
done
echo "$passed passed, $failed failed"
[ $failed -eq 0 ] && [ $rc -eq 0 ]
