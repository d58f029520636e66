#!/usr/bin/env bash
# Builds the add-on, the stand-ins and the tests, starts the example site with its asset server
# stand-in (example/start.sh), runs the tests under Mono, then stops the site.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests -v q -nologo
example/start.sh
trap 'example/start.sh stop' EXIT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
results=tests/bin/Debug/net48/results.xml
status=0
mono "$runner" tests/bin/Debug/net48/CymeVex.PlugIns.Episerver.Tests.dll -xml "$results" || status=$?
python3 - "$results" <<'PY'
import sys, xml.etree.ElementTree as et
a = et.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $status
