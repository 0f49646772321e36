#!/usr/bin/env bash
# Starts the stand-ins that the tests need, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/crmdb.sh

# WeChat API and relay stand-in (stubs/WxApi) at web/Web.config's wx.api, for the app named there.
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" web/Web.config; }
WXAPI_PORT="$(setting wx.api)"; WXAPI_PORT="${WXAPI_PORT##*:}"
export WXAPI_RECORD="${WXAPI_RECORD:-/tmp/wxapi/messages.log}"
mkdir -p "$(dirname "$WXAPI_RECORD")"
dotnet build stubs/WxApi/WxApi.csproj -nologo -v q
mono stubs/WxApi/bin/Debug/net48/WxApi.exe "$WXAPI_PORT" --appid "$(setting appId)" --secret "$(setting appSecret)" \
  --followers stubs/WxApi/followers.json --record "$WXAPI_RECORD" >"$(dirname "$WXAPI_RECORD")/wxapi.out" 2>&1 &
WXAPI_PID=$!
trap 'kill "$WXAPI_PID" 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  (exec 3<>"/dev/tcp/127.0.0.1/$WXAPI_PORT") 2>/dev/null && break
  kill -0 "$WXAPI_PID" 2>/dev/null || { cat "$(dirname "$WXAPI_RECORD")/wxapi.out" >&2; echo "wxapi: exited during start" >&2; exit 1; }
  sleep 0.5
done
(exec 3<>"/dev/tcp/127.0.0.1/$WXAPI_PORT") 2>/dev/null || { echo "wxapi: did not answer on $WXAPI_PORT" >&2; exit 1; }

dotnet test BravaLia.CrmWeb.Prom.slnx
