#!/usr/bin/env bash
# Builds the whole solution and runs every test. Needs the local PostgreSQL (started here).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/ensure-postgres.sh
# pebble is the ACME CA the ACME test issues from.
command -v pebble >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y pebble; }
# slapd is the LDAP directory the Active Directory domain test starts on 127.0.0.1.
command -v slapd >/dev/null || [ -x /usr/sbin/slapd ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y slapd; }
export TELDABEX_TEST_PG="${TELDABEX_TEST_PG:-Host=localhost;Username=teldabex;Password=teldabex;Database=postgres}"
dotnet build Security.sln -nologo -v q -clp:NoSummary
dotnet test tests/Syvanex.TeldaBex.Tests --no-build -nologo 2>&1 | tee /tmp/teldabex-test.log
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' /tmp/teldabex-test.log
