#!/usr/bin/env bash
# Builds the solution and runs every test; the services that the tests use are started here and stopped after.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CALLANO.sln

# MariaDB for tests/DbSessionMySQLTests.cs: a data folder of its own, 127.0.0.1:3307, a test user and database, stopped on exit.
MARIADB_DIR=$(mktemp -d)
stop_mariadb() { kill "${MARIADB_PID:-}" 2>/dev/null && wait "$MARIADB_PID" 2>/dev/null; rm -rf "$MARIADB_DIR"; }
trap stop_mariadb EXIT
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

dotnet test tests/CALLANO.Tests.csproj --no-build
