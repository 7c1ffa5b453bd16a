#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# Mono keeps the registry in files: HKEY_LOCAL_MACHINE under $MONO_REGISTRY_PATH, HKEY_CURRENT_USER under $HOME/.mono/registry.
# The tests get an empty one of each, removed after the run (dotnet keeps its own files under the real home).
registry=$(mktemp -d)
trap 'rm -rf "$registry"' EXIT
DOTNET_CLI_HOME="$HOME" MONO_REGISTRY_PATH="$registry/machine" HOME="$registry/home" \
    dotnet test tests/CALLANO.Tests.csproj --no-build
