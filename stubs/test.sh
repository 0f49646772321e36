#!/usr/bin/env bash
# Starts the stand-ins that the tests need, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/crmdb.sh
dotnet test BravaLia.CrmWeb.Prom.slnx
