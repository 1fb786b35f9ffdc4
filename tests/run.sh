#!/usr/bin/env bash
# Builds the program, starts the PACS (Orthanc) and stubs/services on this machine, runs the tests
# and stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests
dotnet build stubs/services
export SERVICES_LOG=$(mktemp)
Orthanc stubs/pacs/orthanc.json > "$SERVICES_LOG.pacs" 2>&1 &
pids=$!
(cd stubs/services && exec dotnet bin/Debug/net10.0/services.dll --urls http://127.0.0.1:5100) > "$SERVICES_LOG" 2>&1 &
pids="$pids $!"
trap 'kill $pids' EXIT
for port in 4242 5100; do
  until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.5; done
done
dotnet test tests --no-build
