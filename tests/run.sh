# Builds the program and its tests, starts the local InspIRCd + Atheme, runs every test under Xvfb
# (one at a time), stops the servers (also when a test fails) and prints "N passed, N failed".
# Usage: bash tests/run.sh   (from anywhere; exit status 0 only when every test passed)
set -uo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
dotnet build tests/monochrome.Tests/monochrome.Tests.csproj -nologo -v q || exit 1
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export IRC_DIR="${IRC_DIR:-$(mktemp -d)}"
results="${RESULTS:-$top/tests/results.xml}"
trap 'bash "$top/irc/stop-irc.sh"' EXIT
bash irc/stop-irc.sh
bash irc/start-irc.sh || exit 1
# the preferences file lives under HOME (ApplicationData): the tests get a fresh one
export HOME=$(mktemp -d)
timeout -k 10 2400 xvfb-run -a -s "-screen 0 1280x1024x24" mono --debug "$runner" \
  tests/monochrome.Tests/bin/Debug/net48/monochrome.Tests.dll -nologo -parallel none -xml "$results" "$@"
code=$?
python3 - "$results" <<'PY' || exit 1
import sys, xml.etree.ElementTree as ET
r = ET.parse(sys.argv[1]).getroot()
p = sum(int(a.get('passed')) for a in r.iter('assembly'))
f = sum(int(a.get('failed')) + int(a.get('errors') or 0) for a in r.iter('assembly'))
print(f"{p} passed, {f} failed")
PY
exit $code
