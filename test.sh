#!/usr/bin/env bash
# Runs the tests against Azurite, the Azure Blob Storage emulator, started here on 127.0.0.1:10000.
set -u
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund || exit 1
node_modules/.bin/azurite-blob --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --silent &
lnAzurite=$!
trap 'kill $lnAzurite 2>/dev/null; wait $lnAzurite' EXIT
for i in $(seq 1 60); do
  (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break
  sleep 0.5
done
dotnet test tests/R_AzureStorage.Tests
