#!/usr/bin/env bash
# Start command: builds LedMirror and its stand-ins (stubs/ole32, stubs/cloud), starts the cloud
# stand-in on a free local port with its data folder beside the program's own local data, runs
# the program with mono on the present display against it, and stops that server when the
# program exits. Without a display: xvfb-run -a ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/LedMirror.csproj
dotnet build stubs/cloud
gcc -shared -fPIC -o stubs/ole32/libole32.so stubs/ole32/ole32.c
port=5100
while (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
dotnet stubs/cloud/bin/Debug/net10.0/CloudStub.dll "$port" "${XDG_DATA_HOME:-$HOME/.local/share}/LedMirror-cloud" &
server=$!
trap 'kill "$server" 2>/dev/null' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 "$server"; sleep 0.2; done
LEDMIRROR_SITE="http://127.0.0.1:$port" LD_LIBRARY_PATH="$PWD/stubs/ole32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    mono src/bin/Debug/net48/LedMirror.exe
