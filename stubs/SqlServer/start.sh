#!/bin/bash
# Starts the SQL Server stand-in (stubs/SqlServer/bin/SqlServer.exe, built by `dotnet build XmlDbAdapter.sln`) in the
# background, after the PostgreSQL it runs on (stubs/pg/start.sh). Does nothing when the port already answers.
# Settings: XMLDB_MSSQL_PORT (14330), XMLDB_PG (Npgsql connection string without Database); log and pid file in
# XMLDB_MSSQL_RUN (/tmp/xmldb-mssql).
set -e
DIR=$(cd "$(dirname "$0")" && pwd)
PORT=${XMLDB_MSSQL_PORT:-14330}
RUN=${XMLDB_MSSQL_RUN:-/tmp/xmldb-mssql}
open() { (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; }
bash "$DIR/../pg/start.sh"
if open; then exit 0; fi
mkdir -p "$RUN"
XMLDB_MSSQL_PORT=$PORT nohup mono "$DIR/bin/SqlServer.exe" >"$RUN/server.log" 2>&1 &
echo $! >"$RUN/server.pid"
for i in $(seq 100); do
	if open; then exit 0; fi
	sleep 0.2
done
echo "SQL Server stand-in did not start; see $RUN/server.log" >&2
exit 1
