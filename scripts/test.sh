#!/usr/bin/env bash
# Builds the whole solution and runs every test. Needs the local PostgreSQL (started here).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/ensure-postgres.sh
# pebble is the ACME CA the ACME test issues from.
command -v pebble >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y pebble; }
# openssh-server is the SSH host the LinuxFile and SshCommand deployment tests deploy to (a private sshd on loopback).
[ -x /usr/sbin/sshd ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server; }
export TELDABEX_TEST_PG="${TELDABEX_TEST_PG:-Host=localhost;Username=teldabex;Password=teldabex;Database=postgres}"
dotnet build Security.sln -nologo -v q -clp:NoSummary
log="$(mktemp)"
dotnet test tests/Syvanex.TeldaBex.Tests --no-build -nologo 2>&1 | tee "$log"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$log"
