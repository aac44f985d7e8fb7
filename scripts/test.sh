#!/usr/bin/env bash
# Builds the whole solution and runs every test. Needs the local PostgreSQL (started here).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/ensure-postgres.sh
# The tests run these Debian servers on loopback: pebble (the ACME CA), openssh-server (the SSH
# deployment target) and slapd (the LDAP directory of the AD-domain test); the Windows-host
# stand-in reads certificates with the openssl CLI.
missing=""
command -v openssl >/dev/null || missing+=" openssl"
command -v pebble >/dev/null || missing+=" pebble"
[ -x /usr/sbin/sshd ] || missing+=" openssh-server"
[ -x /usr/sbin/slapd ] || missing+=" slapd"
[ -z "$missing" ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing; }
export TELDABEX_TEST_PG="${TELDABEX_TEST_PG:-Host=localhost;Username=teldabex;Password=teldabex;Database=postgres}"
dotnet build Security.sln -nologo -v q -clp:NoSummary
log="$(mktemp)"
dotnet test tests/Syvanex.TeldaBex.Tests --no-build -nologo 2>&1 | tee "$log"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$log"
