#!/usr/bin/env bash
# Runs the example of the macOS user-agent key protector (006_…/example) on this Linux machine:
# LoginKeychainKeyProtector protects a key blob and unprotects it, its master key kept in the login
# keychain of the `security` stand-in (stubs/macos/security, where a keychain is a folder).
#
#   scripts/run-mac-key-protector-example.sh        (as root)
#
# As scripts/start-mac-agent.sh does for the agent, it runs in its own mount namespace (unshare -m):
# an overlay of /usr/bin on a tmpfs holds the stand-in at /usr/bin/security, so nothing is added to
# the machine. The user's home ($STATE/home, with ~/Library/Keychains/login.keychain-db) is kept
# between runs: the first run creates the master key, a second run reuses it.
set -euo pipefail

REPO=$(cd "$(dirname "$0")/.." && pwd)
STATE=${TELDABEX_MAC_STATE:-/var/lib/teldabex-mac-agent}/key-protector-example
EXAMPLE=$REPO/Syvanex.TeldaBex.UserAgent.Mac.Crypt/example

if [ "${1:-}" != "--in-namespace" ]; then
  [ "$(id -u)" = 0 ] || { echo "run as root (mount namespace, bind mounts)" >&2; exit 1; }
  dotnet build "$EXAMPLE" -v q -clp:NoSummary
  mkdir -p "$STATE/home"
  exec unshare -m --propagation private "$0" --in-namespace
fi

T=$(mktemp -d)
mount -t tmpfs tmpfs "$T"
mkdir "$T/upper" "$T/work"
mount -t overlay overlay -o "lowerdir=/usr/bin,upperdir=$T/upper,workdir=$T/work" /usr/bin
install -m 755 "$REPO/stubs/macos/security" /usr/bin/security

export HOME=$STATE/home
dotnet "$EXAMPLE/bin/Debug/net10.0/Syvanex.TeldaBex.UserAgent.Mac.Crypt.Example.dll"
echo "Master key in the login keychain ($HOME/Library/Keychains/login.keychain-db):"
security find-generic-password -a teldabex-useragent -s teldabex-user-key-protector \
  "$HOME/Library/Keychains/login.keychain-db"
