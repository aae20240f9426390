#!/usr/bin/env bash
# Runs the example against the stand-ins: starts PostgreSQL and the SQL Server stand-in, waits
# until the stand-in's port answers, runs the example with the given command line, and stops the
# stand-in again. Port: FILETRANS_SQL_PORT (14330).
set -e
cd "$(dirname "$0")/.."
export FILETRANS_SQL_PORT=${FILETRANS_SQL_PORT:-14330}
bash stubs/postgres.sh
for project in stubs/SqlServer example; do
	dotnet build -v q -nologo "$project" >/tmp/filetrans-build.log || { cat /tmp/filetrans-build.log; exit 1; }
done
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll "$FILETRANS_SQL_PORT" >/dev/null &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
for i in $(seq 1 60); do
	(exec 3<>"/dev/tcp/127.0.0.1/$FILETRANS_SQL_PORT") 2>/dev/null && break
	kill -0 $standin 2>/dev/null || { echo "the stand-in did not start" >&2; exit 1; }
	sleep 0.5
done
dotnet example/bin/Debug/net10.0/Example.dll "$@"
