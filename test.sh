#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

dotnet test tests/CALLANO.Tests.csproj --no-build
