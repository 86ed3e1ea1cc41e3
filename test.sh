#!/usr/bin/env bash
# Builds every part in All.sln and runs every xunit test project under tests/ with Mono.
# Ends with one line: "N passed, N failed".
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build All.sln -c Release -nologo -v q || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net472/xunit.console.exe | tail -n 1)
passed=0; failed=0
for dll in tests/*/bin/Release/*.Tests.dll; do
  [ -f "$dll" ] || continue
  xml=$(mktemp)
  timeout 1200 mono "$runner" "$dll" -noshadow -xml "$xml"
  read -r p f < <(python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    t = ET.parse(sys.argv[1]).getroot()
    p = sum(int(a.get('passed', 0)) for a in t.iter('assembly'))
    f = sum(int(a.get('failed', 0)) + int(a.get('errors', 0)) for a in t.iter('assembly'))
    print(p, f if t.find('assembly') is not None else 1)
except Exception:
    print(0, 1)
PY
)
  passed=$((passed + p)); failed=$((failed + f)); rm -f "$xml"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
