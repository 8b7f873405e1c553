#!/usr/bin/env bash
# MLxReceiver をスタンドイン（stubs/Bled112StandIn）につないで起動する。標準入力はスタンドインへの操作（1行に1操作）。
set -e
cd "$(dirname "$0")/.."
dotnet build src/MLxReceiver.csproj -nologo -v q
dotnet build stubs/Bled112StandIn/Bled112StandIn.csproj -nologo -v q
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/program" pty,raw,echo=0,link="$dir/dongle" &
socat_pid=$!
while [ ! -e "$dir/program" ] || [ ! -e "$dir/dongle" ]; do sleep 0.1; done
mono stubs/Bled112StandIn/bin/Debug/net48/Bled112StandIn.exe "$dir/dongle" <&0 &
standin_pid=$!
mono src/bin/Debug/net48/MLxReceiver.exe "$dir/program" || true
kill $standin_pid $socat_pid 2>/dev/null || true
rm -rf "$dir"
