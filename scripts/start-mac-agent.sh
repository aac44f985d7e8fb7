#!/usr/bin/env bash
# Starts the macOS machine agent (Syvanex.TeldaBex.Agent.Mac) on this Linux machine, against the server at 127.0.0.1.
#
#   scripts/start-mac-agent.sh [agent config .json]        (as root; Ctrl-C stops the agent)
#
# The agent runs macOS programs by absolute path (/usr/bin/security, /usr/bin/sw_vers,
# /usr/sbin/ioreg, /usr/sbin/dsconfigad, /usr/bin/profiles, /usr/bin/dscl, /bin/launchctl, and for
# the profile prompt /usr/bin/stat -f, /usr/bin/sudo, /usr/bin/open) and keeps its files under
# /Library. Linux has none of these, and this script adds nothing to the machine for them. Instead
# the agent runs in its own mount namespace (unshare -m) under a root of its own:
#   - an overlay of / whose writable layer is a tmpfs (on $STATE/.root, seen only in the namespace):
#     whatever the agent writes outside the two folders below (/var/run/...pid, the relay socket,
#     /tmp) is gone when it stops;
#   - the real /proc, /sys and /dev bind-mounted in;
#   - each stand-in from stubs/macos/ bind-mounted at its macOS path. In this root only, stat
#     (BSD `-f` form) and open shadow the Linux ones; sudo, security etc. do not exist on Linux;
#   - $STATE/Library on /Library and $STATE/db on /var/db: the Mac's disk, kept between runs
#     (System keychain folder, agent state and logs, the installed-profile list, dslocal);
#   - a console user ($MAC_CONSOLE_USER, default macuser, uid 501) added to this root's
#     /etc/passwd only, owning a file bind-mounted on /dev/console; MAC_CONSOLE_USER= leaves the
#     console at the login window (root).
# The agent's config is /Library/Syvanex/TeldaBex/Agent/appsettings.Production.json (its content
# root; the enrolment-token scrubber rewrites it). The first run writes it from the given file,
# or else from TELDABEX_SERVER_URL (default https://127.0.0.1:5010/), TELDABEX_ENROLMENT_TOKEN and
# TELDABEX_SITE_ID, with every identity path under /Library/Application Support/Syvanex/TeldaBex/Agent.
set -euo pipefail

REPO=$(cd "$(dirname "$0")/.." && pwd)
STATE=${TELDABEX_MAC_STATE:-/var/lib/teldabex-mac-agent}
CONSOLE_USER=${MAC_CONSOLE_USER-macuser}
LABEL=com.syvanex.teldabex.agent
APPDIR=/Library/Syvanex/TeldaBex/Agent
DATADIR="/Library/Application Support/Syvanex/TeldaBex/Agent"

if [ "${1:-}" != "--in-namespace" ]; then
  [ "$(id -u)" = 0 ] || { echo "run as root (mount namespace, bind mounts)" >&2; exit 1; }
  dotnet build "$REPO/Syvanex.TeldaBex.Agent.Mac" -v q -clp:NoSummary
  mkdir -p "$STATE$APPDIR" "$STATE/Library/Keychains" "$STATE/db/ConfigurationProfiles/Store" \
           "$STATE/db/dslocal/nodes/Default/users"
  chmod 1777 "$STATE/db/ConfigurationProfiles/Store"   # the open stand-in installs as the console user
  config="$STATE$APPDIR/appsettings.Production.json"
  if [ ! -f "$config" ]; then
    if [ -n "${1:-}" ]; then
      cp "$1" "$config"
    else
      cat > "$config" <<JSON
{
  "TeldaBex": {
    "Server": {
      "BaseUrl": "${TELDABEX_SERVER_URL:-https://127.0.0.1:5010/}",
      "EnrolmentToken": "${TELDABEX_ENROLMENT_TOKEN:-}",
      "SiteId": "${TELDABEX_SITE_ID:-}",
      "MtlsCertPath": "$DATADIR/mtls.cert.pem",
      "MtlsKeyPath": "$DATADIR/mtls.key.enc",
      "AgentIdentityCaCertPath": "$DATADIR/agent-identity-ca.pem"
    },
    "State": { "DeviceIdPath": "$DATADIR/device.json" },
    "Enrollment": {
      "KeyFilePath": "$DATADIR/enrolled.key.enc",
      "CertFilePath": "$DATADIR/enrolled.cert.pem",
      "StateFilePath": "$DATADIR/enrollment.json"
    },
    "Deployment": { "StateFilePath": "$DATADIR/deployment.json" }
  }
}
JSON
    fi
    chmod 600 "$config"
  fi
  exec unshare -m --propagation private "$0" --in-namespace "$@"
fi

# ── inside the namespace ──────────────────────────────────────────────────────
R="$STATE/.root"
mkdir -p "$R"
mount -t tmpfs tmpfs "$R"
mkdir -p "$R/upper" "$R/work" "$R/root"
mount -t overlay overlay -o "lowerdir=/,upperdir=$R/upper,workdir=$R/work" "$R/root"
R="$R/root"
for d in proc sys dev; do mount --rbind "/$d" "$R/$d"; done
mkdir -p "$R/Library" "$R/var/db" "$R/System/Library/CoreServices"
mount --bind "$STATE/Library" "$R/Library"
mount --bind "$STATE/db" "$R/var/db"

stand_in() { touch "$R$2"; chmod 755 "$R$2"; mount --bind "$REPO/stubs/macos/$1" "$R$2"; }
for t in security sw_vers profiles dscl open stat sudo; do stand_in "$t" "/usr/bin/$t"; done
stand_in launchctl /usr/bin/launchctl     # /bin is /usr/bin on Debian
for t in ioreg dsconfigad; do stand_in "$t" "/usr/sbin/$t"; done

cat > "$R/System/Library/CoreServices/SystemVersion.plist" <<PLIST
<?xml version="1.0" encoding="UTF-8"?>
<!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
<plist version="1.0"><dict>
  <key>ProductBuildVersion</key><string>23H124</string>
  <key>ProductName</key><string>macOS</string>
  <key>ProductVersion</key><string>14.7</string>
</dict></plist>
PLIST

if [ -n "$CONSOLE_USER" ]; then
  if ! chroot "$R" getent passwd "$CONSOLE_USER" >/dev/null; then
    echo "$CONSOLE_USER:x:501:" >> "$R/etc/group"
    echo "$CONSOLE_USER:x:501:501:$CONSOLE_USER:/Users/$CONSOLE_USER:/bin/bash" >> "$R/etc/passwd"
    mkdir -p "$R/Users/$CONSOLE_USER"; chown 501:501 "$R/Users/$CONSOLE_USER"
  fi
  touch "$STATE/console"; chown "$(chroot "$R" id -u "$CONSOLE_USER")" "$STATE/console"
  mount --bind "$STATE/console" "$R/dev/console"
fi

echo "Mac agent: config $APPDIR/appsettings.Production.json, state $DATADIR, logs /Library/Logs/Syvanex/TeldaBex/Agent (host: $STATE/Library)"
DLL=$REPO/Syvanex.TeldaBex.Agent.Mac/bin/Debug/net10.0/Syvanex.TeldaBex.Agent.Mac.dll
exec chroot "$R" /bin/bash -c 'echo $$ > /var/run/'"$LABEL"'.pid; cd "$0"; exec dotnet "$1" --contentRoot "$0"' \
  "$APPDIR" "$DLL"
