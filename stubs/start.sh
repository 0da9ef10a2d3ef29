#!/usr/bin/env bash
# Starts Azurite (blob storage) and the cloud API and licensing stand-ins on 127.0.0.1, in the
# background, unless they already answer; their output goes to stubs/logs/.
set -e
cd "$(dirname "$0")"
[ -d node_modules ] || npm install --no-audit --no-fund >/dev/null
mkdir -p logs
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # port, command...
  local port=$1; shift
  up "$port" || { nohup "$@" >"logs/$port.log" 2>&1 </dev/null & }
}
start 10000 node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --location logs/azurite --skipApiVersionCheck --silent
start 7071 node cloud-api.js
start 7072 node licensing.js
for port in 10000 7071 7072; do
  for i in $(seq 50); do up "$port" && break; sleep 0.2; done
  up "$port" || { echo "nothing answers on port $port: see stubs/logs/$port.log" >&2; exit 1; }
done
