#!/bin/sh
# Builds the program and its tests, brings up the stand-ins (stubs/up.sh) and runs the xunit tests
# under Mono and Xvfb, each run with a fresh HOME (so %LocalAppData%, the registry and DPAPI keys
# start empty). Ends with a plain "N passed, N failed" line; exits non-zero when a test failed.
set -eu
cd "$(dirname "$0")/.."
sh stubs/up.sh
dotnet build tests/PriteTro.Tests/PriteTro.Tests.csproj -c Debug -nologo -v q
out=$(pwd)/tests/PriteTro.Tests/bin/Debug/net48
sh stubs/win32/build.sh "$out" >/dev/null
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net48*' -name xunit.console.exe | head -n 1)
home=$(mktemp -d)
log=$(mktemp)
set +e
(cd "$out" && HOME="$home" xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" PriteTro.Tests.dll -noshadow -parallel none "$@") 2>&1 | tee "$log"
set -e
python3 - "$log" <<'PY'
import re, sys
m = re.findall(r'Total: (\d+), Errors: (\d+), Failed: (\d+), Skipped: (\d+)', open(sys.argv[1], errors='replace').read())
total, errors, failed, skipped = (sum(int(r[i]) for r in m) for i in range(4)) if m else (0, 1, 0, 0)
print('%d passed, %d failed' % (total - errors - failed - skipped, errors + failed) + (', %d skipped' % skipped if skipped else ''))
sys.exit(1 if errors + failed or not total else 0)
PY
