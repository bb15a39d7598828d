#!/usr/bin/env bash
# Starts the stand-ins (stubs/Servers, stubs/powershell/powershell.exe), the Secret Service (gnome-keyring
# in its own D-Bus session) and Xvfb when there is no display, with the settings pointing at this
# machine, then runs MarketFinder (start) or the tests (test).
#   bash stubs/run.sh start      UPDATE_VERSION=9.9.9 offers a newer release
#   bash stubs/run.sh test
set -euo pipefail
mode="${1:-start}"
root="$(cd "$(dirname "$0")/.." && pwd)"
state="${STUB_STATE:-/tmp/marketfinder-stubs}"
mkdir -p "$state"

if [ -z "${DBUS_SESSION_BUS_ADDRESS:-}" ] || [ -z "${MARKETFINDER_IN_SESSION:-}" ]; then
  # Re-enter inside a fresh D-Bus session and, without a display, under Xvfb.
  export MARKETFINDER_IN_SESSION=1
  if [ -z "${DISPLAY:-}" ]; then
    exec dbus-run-session -- xvfb-run -a -s "-screen 0 1400x1000x24" bash "$0" "$@"
  fi
  exec dbus-run-session -- bash "$0" "$@"
fi

# The Secret Service that LinuxSecretServiceStorage reaches through secret-tool: a login keyring
# unlocked with a fixed password, kept in $state and made the default so that nothing prompts.
mkdir -p "$state/keyrings"
printf login > "$state/keyrings/default"
printf stand-in | XDG_DATA_HOME="$state" gnome-keyring-daemon --unlock --components=secrets > /dev/null

dotnet build "$root/stubs/Servers" -c Release -v q -nologo > "$state/servers-build.log"
dotnet build "$root/002_WelteTix" -c Release -v q -nologo > "$state/build.log"
app="$root/002_WelteTix/bin/Release/net48"

# The update server's certificate, made now and trusted by Mono. Its subject differs at each
# start: cert-sync names its files by subject, and would remove the new one with the old.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=localhost/OU=stand-in $(date +%s%N)" \
  -addext subjectAltName=DNS:localhost -keyout "$state/key.pem" -out "$state/cert.pem" 2> /dev/null
cert-sync --user "$state/cert.pem" > /dev/null

version="$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$root/002_WelteTix/MarketFinder.csproj")"
dotnet "$root/stubs/Servers/bin/Release/net10.0/Servers.dll" --HttpPort 5201 --HttpsPort 5202 \
  --Cert "$state/cert.pem" --CertKey "$state/key.pem" \
  --UpdateVersion "${UPDATE_VERSION:-$version}" --UpdateFolder "$app" > "$state/servers.log" 2>&1 &
servers=$!
trap 'kill $servers 2> /dev/null' EXIT
for _ in $(seq 100); do
  curl -s -o /dev/null http://localhost:5201/ && break
  sleep 0.2
done

export LICENSING_CORE_SERVICE_URL=http://localhost:5201/
export MARKETFINDER_LICENSING_URL=http://localhost:5201/
export MARKETFINDER_UPDATE_URL=https://localhost:5202/
export REALM_SERVER_URL=http://localhost:5201/
export POWERSHELL_STANDIN_LOG="$state/powershell.exe.log"
export PATH="$root/stubs/powershell:$PATH"

if [ "$mode" = test ]; then
  dotnet test "$root/tests/MarketFinder.Tests" -nologo "${@:2}"
else
  mono "$app/MarketFinder.exe"
fi
