#!/usr/bin/env bash
# Starts the MongoDB stand-in (server.js beside this file) in the background unless something already
# listens on 127.0.0.1:$MONGOD_PORT (default 27017), waits until it accepts connections and writes its
# pid to $MONGOD_PIDFILE (default mongod.pid here). Output goes to $MONGOD_LOG (default mongod.log here).
cd "$(dirname "$0")" || exit 1
export MONGOD_PORT=${MONGOD_PORT:-27017}
up() { (exec 3<>"/dev/tcp/127.0.0.1/$MONGOD_PORT") 2>/dev/null; }
if up; then echo "port $MONGOD_PORT already open"; exit 0; fi
[ -d node_modules ] || npm ci --no-audit --no-fund >/dev/null || exit 1
nohup node server.js >"${MONGOD_LOG:-$PWD/mongod.log}" 2>&1 &
echo $! >"${MONGOD_PIDFILE:-$PWD/mongod.pid}"
for _ in $(seq 50); do up && exit 0; sleep 0.2; done
echo "mongod stand-in did not start on port $MONGOD_PORT" >&2
exit 1
