#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# SQL Server stand-in (stubs/SqlServer) on the ports the code names, its databases made from ./schema in a temp
# folder; stopped (and the folder removed) on exit. Waits up to 30 s until it says it listens on its ports.
dotnet build stubs/SqlServer/SqlServer.csproj
SQL_DATA="$(mktemp -d)"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data "$SQL_DATA" --schema schema --port 7366 --port 85 > "$SQL_DATA/listening.txt" &
SQL_PID=$!
trap 'kill "$SQL_PID" 2>/dev/null || true; rm -rf "$SQL_DATA"' EXIT
for _ in $(seq 1 150); do
    grep -q listening "$SQL_DATA/listening.txt" && break
    kill -0 "$SQL_PID" 2>/dev/null || break
    sleep 0.2
done
grep -q listening "$SQL_DATA/listening.txt" || { echo "SqlServer stand-in did not start" >&2; exit 1; }

dotnet test tests/CALLANO.Tests.csproj --no-build
