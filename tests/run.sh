#!/usr/bin/env bash
# Builds the client and runs its tests. The tests need the API stand-in (stubs/ApiServer) and a
# SOCKS5 server (Debian's microsocks) on 127.0.0.1: this script starts both and stops them after.
set -euo pipefail
cd "$(dirname "$0")/.."
export MIRIDOR_API_ADDRESS="http://127.0.0.1:${API_PORT:-18121}"
export MIRIDOR_SOCKS5="127.0.0.1:${SOCKS5_PORT:-18180}:tester:secret123"
IFS=: read -r _ socks_port socks_user socks_pass <<< "$MIRIDOR_SOCKS5"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet build stubs/ApiServer -c Release -v q -nologo
dotnet stubs/ApiServer/bin/Release/net10.0/ApiServer.dll --port "${API_PORT:-18121}" &
pids+=($!)
microsocks -i 127.0.0.1 -p "$socks_port" -u "$socks_user" -P "$socks_pass" > /dev/null &
pids+=($!)
for _ in $(seq 1 60); do
    curl -s -o /dev/null -X POST -d '' "$MIRIDOR_API_ADDRESS/api/GetServerTimestamp" && break
    sleep 0.5
done
dotnet test tests/MiriDor.Tests -nologo
