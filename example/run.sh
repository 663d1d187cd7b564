#!/usr/bin/env bash
# Starts redis-server and the stand-ins on 127.0.0.1 (each reused if one already answers on its port), then the
# example host on 127.0.0.1:5180. Ctrl+C (or SIGTERM) stops the example and the stand-ins this script started.
set -euo pipefail
cd "$(dirname "$0")/.."
REDIS_PORT=${REDIS_PORT:-6379} MONGO_PORT=${MONGO_PORT:-27017} ELASTIC_PORT=${ELASTIC_PORT:-9200} TENANTS_PORT=${TENANTS_PORT:-5101}

pids=()
trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done' EXIT
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

command -v redis-server >/dev/null || { apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y redis-server; }
if ! answers "$REDIS_PORT"; then
  redis-server --bind 127.0.0.1 --port "$REDIS_PORT" --save "" > "${TMPDIR:-/tmp}/redis-example.log" 2>&1 &
  pids+=($!)
fi

# start_stand_in NAME PORT ARGS...: builds stubs/NAME and starts it with ARGS unless 127.0.0.1:PORT answers.
start_stand_in() {
  local name=$1 port=$2
  shift 2
  answers "$port" && return 0
  dotnet build "stubs/$name" -c Release -v q -nologo
  dotnet "stubs/$name/bin/Release/net10.0/$name.dll" "$@" > "${TMPDIR:-/tmp}/$name.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 1 150); do answers "$port" && return 0; sleep 0.2; done
  echo "$name did not answer on 127.0.0.1:$port" >&2; return 1
}
start_stand_in MongoStandIn "$MONGO_PORT" --port "$MONGO_PORT"
start_stand_in ElasticStandIn "$ELASTIC_PORT" --port "$ELASTIC_PORT"
start_stand_in TenantsStoreStandIn "$TENANTS_PORT" "$TENANTS_PORT"

dotnet build example -v q -nologo
# Run from the output folder: the tenants' SQLite files (example-<tenant>.db) are written there.
cd example/bin/Debug/net10.0
export ConnectionStrings__Redis="127.0.0.1:$REDIS_PORT" ObroLixNoSqlSettings__ConnectionString="mongodb://127.0.0.1:$MONGO_PORT" \
  ElasticSearchSettings__Url="http://127.0.0.1:$ELASTIC_PORT" TenantsStore__Address="http://127.0.0.1:$TENANTS_PORT"
dotnet Example.dll &
app=$!
trap 'kill -TERM "$app" 2>/dev/null || true' INT TERM
wait "$app" || wait "$app"
