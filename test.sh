#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# MQTT broker of the IoT bridge tests (004): mosquitto on 127.0.0.1:1883, stopped when this script ends
mosquitto -c tests/mosquitto/mosquitto.conf &
mqtt_pid=$!
trap 'kill $mqtt_pid 2>/dev/null; wait $mqtt_pid || true' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null && break; sleep 0.1; done

dotnet test tests/CALLANO.Tests.csproj --no-build
