#!/usr/bin/env bash
# Starts the web app with the stand-ins it needs: the database (crmdb.sh, which reloads an empty
# schema), the WeChat API and relay stand-in (stubs/WxApi) at web/Web.config's wx.api, and the
# ASP.NET host stand-in (stubs/WebHost) serving web/ on 127.0.0.1:8080 (CRMWEB_PORT changes the
# port), both in the background; waits until each answers.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${CRMWEB_PORT:-8080}"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" web/Web.config; }
WXAPI_PORT="$(setting wx.api)"; WXAPI_PORT="${WXAPI_PORT##*:}"
export WXAPI_RECORD="${WXAPI_RECORD:-/tmp/wxapi/messages.log}"
mkdir -p "$(dirname "$WXAPI_RECORD")"

# start NAME PORT COMMAND...: stops what this script started there before, starts COMMAND, waits.
start() {
  local name="$1" port="$2" pidf="/tmp/crmweb-$1-$2.pid" log="/tmp/crmweb-$1-$2.log"
  shift 2
  if [ -f "$pidf" ] && kill -0 "$(cat "$pidf")" 2>/dev/null; then
    kill "$(cat "$pidf")"
    while kill -0 "$(cat "$pidf")" 2>/dev/null; do sleep 0.2; done
  fi
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "start: 127.0.0.1:$port is in use by another program" >&2; exit 1; fi
  setsid "$@" </dev/null >"$log" 2>&1 &
  echo $! >"$pidf"
  for _ in $(seq 1 120); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && { echo "start: $name on 127.0.0.1:$port (log $log)"; return; }
    kill -0 "$(cat "$pidf")" 2>/dev/null || break
    sleep 0.5
  done
  cat "$log" >&2; echo "start: $name did not answer" >&2; exit 1
}

bash stubs/crmdb.sh
dotnet build stubs/WxApi/WxApi.csproj -nologo -v q
dotnet build stubs/WebHost/WebHost.csproj -nologo -v q
start wxapi "$WXAPI_PORT" mono stubs/WxApi/bin/Debug/net48/WxApi.exe "$WXAPI_PORT" --appid "$(setting appId)" \
  --secret "$(setting appSecret)" --followers stubs/WxApi/followers.json --record "$WXAPI_RECORD"
start host "$PORT" mono web/bin/WebHost.exe "$PORT" web
