#!/usr/bin/env bash
# Installs PostgreSQL where it is missing, starts its cluster, creates the library's role and
# database and applies src/Schema.sql. Running it again changes nothing that is already there.
set -euo pipefail
cd "$(dirname "$0")/.."

DB_USER=recalc
DB_PASSWORD=recalc
DB_NAME=recalculation

server() { ls /usr/lib/postgresql/*/bin/postgres 2>/dev/null | sort -V | tail -n 1; }
if [ -z "$(server)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(basename "$(dirname "$(dirname "$(server)")")")" main
fi
read -r version cluster port status _ < <(pg_lsclusters -h | head -n 1)
if [ "$status" != online ]; then
    pg_ctlcluster "$version" "$cluster" start
fi

as_postgres() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -tAc "$1"; }
if [ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname = '$DB_USER'")" != 1 ]; then
    as_postgres "CREATE ROLE $DB_USER LOGIN PASSWORD '$DB_PASSWORD'"
fi
if [ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname = '$DB_NAME'")" != 1 ]; then
    as_postgres "CREATE DATABASE $DB_NAME OWNER $DB_USER"
fi

PGPASSWORD=$DB_PASSWORD psql -h localhost -p "$port" -U "$DB_USER" -d "$DB_NAME" -q -v ON_ERROR_STOP=1 -f src/Schema.sql
echo "PostgreSQL is ready: database $DB_NAME on localhost:$port, role $DB_USER"
