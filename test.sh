#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# Every service started below is stopped when this script ends, however it ends.
stop_services() {
    [ -n "${mqtt_pid:-}" ] && { kill "$mqtt_pid" 2>/dev/null; wait "$mqtt_pid" 2>/dev/null || true; }
    [ -n "${MARIADB_PID:-}" ] && { kill "$MARIADB_PID" 2>/dev/null; wait "$MARIADB_PID" 2>/dev/null || true; }
    [ -n "${MARIADB_DIR:-}" ] && rm -rf "$MARIADB_DIR"
    [ -n "${CENTER_PID:-}" ] && { kill "$CENTER_PID" 2>/dev/null; wait "$CENTER_PID" 2>/dev/null || true; }
    [ -n "${CALLANO_CENTER_ROOT:-}" ] && rm -rf "$CALLANO_CENTER_ROOT"
    [ -n "${registry:-}" ] && rm -rf "$registry"
    [ -n "${SQL_PID:-}" ] && { kill "$SQL_PID" 2>/dev/null; wait "$SQL_PID" 2>/dev/null || true; }
    [ -n "${SQL_DATA:-}" ] && rm -rf "$SQL_DATA"
    [ -n "${SMTP_PID:-}" ] && { kill "$SMTP_PID" 2>/dev/null; wait "$SMTP_PID" 2>/dev/null || true; }
    [ -n "${CALLANO_MAILDIR:-}" ] && rm -rf "$CALLANO_MAILDIR"
    [ -n "${AZURITE_PID:-}" ] && { kill "$AZURITE_PID" 2>/dev/null; wait "$AZURITE_PID" 2>/dev/null || true; }
    [ -n "${AZURITE_DIR:-}" ] && rm -rf "$AZURITE_DIR"
    return 0
}
trap stop_services EXIT

# SQL Server stand-in (stubs/SqlServer) on the ports the code names, its databases made from ./schema in a temp
# folder. Waits up to 30 s until it says it listens on its ports.
SQL_DATA="$(mktemp -d)"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data "$SQL_DATA" --schema schema --port 7366 --port 85 > "$SQL_DATA/listening.txt" &
SQL_PID=$!
for _ in $(seq 1 150); do
    grep -q listening "$SQL_DATA/listening.txt" && break
    kill -0 "$SQL_PID" 2>/dev/null || break
    sleep 0.2
done
grep -q listening "$SQL_DATA/listening.txt" || { echo "SqlServer stand-in did not start" >&2; exit 1; }

# MariaDB for tests/DbSessionMySQLTests.cs: a data folder of its own, 127.0.0.1:3307, a test user and database.
MARIADB_DIR=$(mktemp -d)
mariadb-install-db --no-defaults --datadir="$MARIADB_DIR/data" --user="$(id -un)" --auth-root-authentication-method=normal >/dev/null
mariadbd --no-defaults --datadir="$MARIADB_DIR/data" --socket="$MARIADB_DIR/sock" --pid-file="$MARIADB_DIR/pid" \
    --bind-address=127.0.0.1 --port=3307 --skip-name-resolve --user="$(id -un)" \
    --old-mode=UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS >"$MARIADB_DIR/log" 2>&1 &
MARIADB_PID=$!
for i in $(seq 60); do
    mariadb-admin --no-defaults --socket="$MARIADB_DIR/sock" -uroot ping >/dev/null 2>&1 && break
    [ "$i" = 60 ] && { cat "$MARIADB_DIR/log"; exit 1; }
    sleep 0.5
done
mariadb --no-defaults --socket="$MARIADB_DIR/sock" -uroot -e "CREATE DATABASE callano_test CHARACTER SET utf8mb4;
    CREATE USER callano@'127.0.0.1' IDENTIFIED BY 'callano'; GRANT ALL ON callano_test.* TO callano@'127.0.0.1';"
cat schema/mysql/DbSessionMySQL.sql tests/mysql/TestTables.sql | mariadb --no-defaults --socket="$MARIADB_DIR/sock" -uroot callano_test
export CALLANO_MYSQL="server=127.0.0.1;port=3307;uid=callano;pwd=callano;database=callano_test"

# MQTT broker of the IoT bridge tests (004): mosquitto on 127.0.0.1:1883.
mosquitto -c tests/mosquitto/mosquitto.conf &
mqtt_pid=$!
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null && break; sleep 0.1; done

# The Center server stand-in (stubs/CenterServer) on 127.0.0.1:80, serving the files under $CALLANO_CENTER_ROOT.
export CALLANO_CENTER_ROOT=$(mktemp -d)
dotnet stubs/CenterServer/bin/Debug/net10.0/CenterServer.dll "$CALLANO_CENTER_ROOT" 80 &
CENTER_PID=$!
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done

# The SMTP relay of 001 SendGridUtility (preference /app/SendGrid/*): Debian's python3-aiosmtpd on 127.0.0.1:2525,
# storing each mail it gets in the Maildir $CALLANO_MAILDIR, which the tests read.
export CALLANO_MAILDIR=$(mktemp -d)
mkdir "$CALLANO_MAILDIR/cur" "$CALLANO_MAILDIR/new" "$CALLANO_MAILDIR/tmp"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$CALLANO_MAILDIR" &
SMTP_PID=$!
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.2; done
# Azure Blob storage for 014 ImageData: Azurite (npm azurite) on 127.0.0.1:10000 with a workspace of its own;
# _resources/preference.xml points ImageData at it.
AZURITE_DIR=$(mktemp -d)
azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$AZURITE_DIR" --silent --skipApiVersionCheck --disableTelemetry > "$AZURITE_DIR/log" 2>&1 &
AZURITE_PID=$!
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 0.2; done

# Mono keeps the registry in files: HKEY_LOCAL_MACHINE under $MONO_REGISTRY_PATH, HKEY_CURRENT_USER under $HOME/.mono/registry.
# The tests get an empty one of each (dotnet keeps its own files under the real home).
registry=$(mktemp -d)

# WinForms (Updater) under Mono needs a display: Debian's xvfb gives one.
DOTNET_CLI_HOME="$HOME" MONO_REGISTRY_PATH="$registry/machine" HOME="$registry/home" \
    xvfb-run -a dotnet test tests/CALLANO.Tests.csproj --no-build "$@"
