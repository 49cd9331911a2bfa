#!/usr/bin/env bash
# Builds the solution, makes sure a local MariaDB answers, loads db/schema.sql into a fresh
# app_database, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Transportadora_1.sln

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi

mariadb -uroot <<'SQL'
DROP DATABASE IF EXISTS app_database;
CREATE DATABASE app_database CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'logisimple'@'localhost' IDENTIFIED BY 'logisimple';
GRANT ALL PRIVILEGES ON app_database.* TO 'logisimple'@'localhost';
FLUSH PRIVILEGES;
SQL
mariadb -uroot app_database < db/schema.sql

export LOGISIMPLE_DB="Server=localhost;Port=3306;Database=app_database;User ID=logisimple;Password=logisimple;Character Set=utf8mb4;SslMode=None;"
dotnet test tests/Transportadora_1.Tests.csproj --no-build
