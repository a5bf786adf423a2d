#!/usr/bin/env bash
# Starts the SQL Server and Yahoo Finance stand-ins and RightPairs with a project file
# (the example project by default). The databases are kept in data/ between runs.
set -euo pipefail
cd "$(dirname "$0")"
export LANG=en_US.UTF-8 MONO_IOMAP=all
project=$(realpath "${1:-ValnoRel.RightPairs/db/example.xml}")
dotnet build RightPairs/RightPairs.csproj -nologo -v q
python3 stubs/sqlserver.py 11433 data ValnoRel.RightPairs/db/schema.sql &
sql=$!
python3 stubs/yahoo.py 18080 &
yahoo=$!
trap 'kill $sql $yahoo' EXIT
sleep 1
http_proxy=http://127.0.0.1:18080 mono RightPairs/bin/Debug/RightPairs.exe "$project"
