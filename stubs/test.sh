#!/usr/bin/env bash
# Starts the stand-ins that the tests need (the database and the web app's host), then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start.sh
dotnet test BravaLia.CrmWeb.Prom.slnx
