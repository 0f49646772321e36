#!/usr/bin/env bash
# Starts the web app with the stand-ins it needs: the database (crmdb.sh, which reloads an empty
# schema) and the ASP.NET host stand-in (stubs/WebHost) serving web/ on 127.0.0.1:8080
# (CRMWEB_PORT changes the port) in the background; waits until the web app answers.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${CRMWEB_PORT:-8080}"
PIDF="/tmp/crmweb-host-$PORT.pid"
LOG="/tmp/crmweb-host-$PORT.log"

# A host this script started earlier holds the port and the old data: stop it.
if [ -f "$PIDF" ] && kill -0 "$(cat "$PIDF")" 2>/dev/null; then
  kill "$(cat "$PIDF")"
  while kill -0 "$(cat "$PIDF")" 2>/dev/null; do sleep 0.2; done
fi
answers() { [ "$(curl -s -o /dev/null -m 60 -w '%{http_code}' "http://127.0.0.1:$PORT/" || true)" != "000" ]; }
if answers; then echo "start: 127.0.0.1:$PORT is in use by another program" >&2; exit 1; fi

bash stubs/crmdb.sh
dotnet build stubs/WebHost/WebHost.csproj -nologo -v q
setsid mono web/bin/WebHost.exe "$PORT" web </dev/null >"$LOG" 2>&1 &
echo $! >"$PIDF"
for _ in $(seq 1 120); do
  answers && break
  kill -0 "$(cat "$PIDF")" 2>/dev/null || { cat "$LOG" >&2; echo "start: the host exited" >&2; exit 1; }
  sleep 0.5
done
answers || { cat "$LOG" >&2; echo "start: the host did not answer" >&2; exit 1; }
echo "start: web app on http://127.0.0.1:$PORT/ (host pid $(cat "$PIDF"), log $LOG)"
