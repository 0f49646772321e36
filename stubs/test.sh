#!/usr/bin/env bash
# Starts the web app with the stand-ins that the tests need (stubs/start.sh), then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start.sh
dotnet test BravaLia.CrmWeb.Prom.slnx
