#!/usr/bin/env bash
# Starts the web server here: PostgreSQL (scripts/ensure-postgres.sh), the licence-server stand-in
# (stubs/licence-server, which refuses every request, so the server runs on its free tier) and the
# server, built in Release and run from its output folder (appsettings.json there holds the ports,
# the connection string and the log directory). Prints the API URL and the first sign-in once
# the server answers; Ctrl+C stops both processes.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
out="$root/Syvanex.TeldaBex.Web/bin/Release/net10.0"

bash "$root/scripts/ensure-postgres.sh"
command -v curl >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y curl; }
# The restore reaches the package host directly, not through a proxy meant for the server.
env -u HTTPS_PROXY -u https_proxy -u HTTP_PROXY -u http_proxy -u ALL_PROXY -u all_proxy \
    dotnet build "$root/Syvanex.TeldaBex.Web" -c Release -v q -clp:NoSummary

python3 "$root/stubs/licence-server/server.py" 5099 &
stub=$!
cd "$out"
dotnet Syvanex.TeldaBex.Web.dll "$@" &
server=$!
trap 'kill $server $stub 2>/dev/null || true' EXIT INT TERM

# The HTTPS port: from the overrides the console writes (appsettings.Kestrel.json), else appsettings.json.
port="$(python3 -c 'import json,os
f = "appsettings.Kestrel.json" if os.path.exists("appsettings.Kestrel.json") else "appsettings.json"
print(json.load(open(f))["Kestrel"]["Endpoints"]["Https"]["Url"].rsplit(":", 1)[1])')"
until curl -sk -o /dev/null "https://localhost:$port/auth/login-hints" && kill -0 "$server" 2>/dev/null; do
    kill -0 "$server" 2>/dev/null || { echo "The server stopped; see the log above." >&2; exit 1; }
    sleep 1
done
cat <<MSG

  API:            https://localhost:$port/   (/auth, /bff, /api, /agent, /scep, /.well-known/est; self-signed certificate)
  First sign-in:  admin / TeldaBex-Change-Me!   (the password must be changed at first sign-in)

MSG
wait "$server"
