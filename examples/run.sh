#!/usr/bin/env bash
# Runs ElviZa's example: builds it, makes a SoftHSM2 token in a temporary folder, starts the CA API stand-in
# (stubs/CaApi) on a free port of 127.0.0.1, and runs the example under Mono on a virtual display.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/examples/Example/Example.csproj" -nologo -v q
dotnet build "$root/stubs/CaApi/CaApi.csproj" -nologo -v q
work=$(mktemp -d)
mkdir "$work/tokens"
printf 'directories.tokendir = %s/tokens\n' "$work" > "$work/softhsm2.conf"
export SOFTHSM2_CONF="$work/softhsm2.conf"
softhsm2-util --init-token --free --label elviza --so-pin 87654321 --pin 11223344 > /dev/null
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet "$root/stubs/CaApi/bin/Debug/net10.0/CaApi.dll" "$port" > "$work/ca.log" &
ca=$!
trap 'kill $ca; rm -rf "$work"' EXIT
until grep -q listening "$work/ca.log"; do sleep 0.2; done
export MONO_IOMAP=all TZ=":$root/stubs/timezone/SE Asia Standard Time" TZDIR="$root/stubs/timezone"
cd "$work"
xvfb-run -a mono "$root/examples/Example/bin/Debug/net48/Example.exe" "http://127.0.0.1:$port" /usr/lib/softhsm/libsofthsm2.so 11223344
