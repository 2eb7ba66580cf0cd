#!/usr/bin/env bash
# Stand-in for the Oracle server: Debian's PostgreSQL with a database "backend" holding
# src/Elbetro/Schema.sql and the Oracle built-ins of stubs/Oracle.ManagedDataAccess/Oracle.sql.
set -euo pipefail
cd "$(dirname "$0")/.."

dpkg -s postgresql >/dev/null 2>&1 || { apt-get update -q && apt-get install -yq postgresql; }
service postgresql start >/dev/null

lsql() { PGOPTIONS=--client-min-messages=warning runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
lsql -c "ALTER USER postgres PASSWORD 'postgres'"
lsql -c "DROP DATABASE IF EXISTS backend WITH (FORCE)" -c "CREATE DATABASE backend"
lsql -d backend -f - < src/Elbetro/Schema.sql
lsql -d backend -f - < stubs/Oracle.ManagedDataAccess/Oracle.sql
