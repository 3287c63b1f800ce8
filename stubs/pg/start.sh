#!/bin/bash
# Starts the private PostgreSQL 15 cluster that the SQL Server Compact and SQL Server stand-ins (stubs/SqlServerCe, stubs/SqlServer) run on.
# Idempotent: does nothing when the server already answers. Settings: XMLDB_PG_PORT (5433), XMLDB_PG_DATA (/tmp/xmldb-pg).
set -e
BIN=/usr/lib/postgresql/15/bin
PORT=${XMLDB_PG_PORT:-5433}
DATA=${XMLDB_PG_DATA:-/tmp/xmldb-pg}
AS="runuser -u postgres --"
[ "$(id -u)" = 0 ] || AS=""
if $BIN/pg_isready -q -h 127.0.0.1 -p "$PORT"; then exit 0; fi
if [ ! -f "$DATA/PG_VERSION" ]; then
	mkdir -p "$DATA"
	[ -z "$AS" ] || chown postgres: "$DATA"
	$AS $BIN/initdb -D "$DATA" -A trust -U postgres -E UTF8 --locale=C >/dev/null
fi
$AS $BIN/pg_ctl -D "$DATA" -l "$DATA/server.log" -w -t 60 \
	-o "-h 127.0.0.1 -p $PORT -k /tmp -c fsync=off -c max_connections=200" start >/dev/null
$BIN/pg_isready -q -h 127.0.0.1 -p "$PORT"
