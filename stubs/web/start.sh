#!/bin/sh
# Starts the stand-in HTTPS server (stubs/web/server.py) in the background and waits until it listens.
# Run setup.sh first. Env vars as in server.py; the pid goes to stubs/web/.certs/server.pid, the log to .certs/server.log.
set -eu
AQUI=$(cd "$(dirname "$0")" && pwd)
PORTA=${OFF_WEB_PORT:-443}
nohup python3 "$AQUI/server.py" "$PORTA" > "$AQUI/.certs/server.log" 2>&1 &
echo $! > "$AQUI/.certs/server.pid"
for _ in $(seq 50); do
  python3 -c "import socket,sys; socket.create_connection(('127.0.0.1',$PORTA),1).close()" 2>/dev/null && { echo "stand-in HTTPS listening on 127.0.0.1:$PORTA (pid $(cat "$AQUI/.certs/server.pid"))"; exit 0; }
  kill -0 "$(cat "$AQUI/.certs/server.pid")" 2>/dev/null || break
  sleep 0.2
done
cat "$AQUI/.certs/server.log" >&2; exit 1
