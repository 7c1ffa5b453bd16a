#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# The Center server stand-in (stubs/CenterServer) on 127.0.0.1:80, serving the files under $CALLANO_CENTER_ROOT.
export CALLANO_CENTER_ROOT="$(mktemp -d)"
dotnet stubs/CenterServer/bin/Debug/net10.0/CenterServer.dll "$CALLANO_CENTER_ROOT" 80 &
CENTER_PID=$!
trap 'kill $CENTER_PID; rm -rf "$CALLANO_CENTER_ROOT"' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done

# WinForms (Updater) under Mono needs a display: Debian's xvfb gives one.
xvfb-run -a dotnet test tests/CALLANO.Tests.csproj --no-build
