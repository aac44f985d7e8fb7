#!/usr/bin/env bash
# Makes sure a local PostgreSQL 15 is installed and running, with role and database `teldabex`
# (password `teldabex`, LOGIN CREATEDB, database owned by the role). Run as root; safe to run again.
# Connection string this sets up (the Data layer's default, DataServiceExtensions.DefaultConnectionString):
#   Host=localhost;Database=teldabex;Username=teldabex;Password=teldabex
# Tests create their own databases through the same role, e.g.
#   TELDABEX_TEST_PG="Host=localhost;Username=teldabex;Password=teldabex;Database=postgres"
set -euo pipefail

if ! command -v pg_ctlcluster >/dev/null 2>&1 || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version="$(ls /usr/lib/postgresql | sort -n | tail -1)"
if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main"' | grep -q .; then
    pg_createcluster "$version" main
fi
if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" && $4 == "online"' | grep -q .; then
    pg_ctlcluster "$version" main start
fi

psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }

for _ in $(seq 1 30); do
    psql_admin -c 'SELECT 1' >/dev/null 2>&1 && break
    sleep 1
done

if [ "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'teldabex'")" != "1" ]; then
    psql_admin -c "CREATE ROLE teldabex LOGIN CREATEDB PASSWORD 'teldabex'"
fi
if [ "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = 'teldabex'")" != "1" ]; then
    psql_admin -c "CREATE DATABASE teldabex OWNER teldabex"
fi

# The test suite boots the server many times at once, each with its own connection pool.
if [ "$(psql_admin -c 'SHOW max_connections')" -lt 500 ]; then
    psql_admin -c 'ALTER SYSTEM SET max_connections = 500'
    pg_ctlcluster "$version" main restart
fi
