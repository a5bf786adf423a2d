#!/usr/bin/env bash
# Builds the three parts and the tests, starts both stand-ins on fresh data and runs every test
# under Xvfb with xunit's console runner on Mono.
set -euo pipefail
cd "$(dirname "$0")"
export LANG=en_US.UTF-8 MONO_IOMAP=all
dotnet build tests/RightPairs.Tests.csproj -nologo -v q
data=$(mktemp -d)
python3 stubs/sqlserver.py 21433 "$data" ValnoRel.RightPairs/db/schema.sql > "$data/sql.log" 2>&1 &
sql=$!
python3 stubs/yahoo.py 28080 > "$data/yahoo.log" 2>&1 &
yahoo=$!
trap 'kill $sql $yahoo; rm -rf "$data"' EXIT
for port in 21433 28080; do
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
export RP_TEST_SQL=127.0.0.1,21433 http_proxy=http://127.0.0.1:28080
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/RightPairs.Tests.dll -noappdomain -xml "$data/results.xml" "$@" || status=$?
python3 -c "import sys, xml.etree.ElementTree as E; a = E.parse(sys.argv[1]).getroot()[0]; print('%s passed, %s failed' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors'))))" "$data/results.xml" || true
exit $status
