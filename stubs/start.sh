#!/bin/bash
# Starts the program with its stand-ins: hosts.py answers the program's https hosts (through
# http_proxy), explorer.exe on PATH stands in for the file browser, and Xvfb gives a display where
# there is none. The stand-ins stop when the program exits.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${STANDIN_STATE:-$HOME/.stand-ins}
port=${STANDIN_PORT:-18443}
exe=$(dirname "$here")/src/bin/Debug/net48/VideoManager.exe
[ -f "$exe" ] || dotnet build "$here/../src/VideoManager.csproj" -nologo -v q
mkdir -p "$state"
[ -f "$state/version.txt" ] || echo 1.0.3 > "$state/version.txt"
[ -f "$state/revoked.txt" ] || echo "# revoked keys: one key hash a line" > "$state/revoked.txt"
python3 "$here/hosts.py" "$state" "$port" 2>"$state/hosts.log" &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
cert-sync --user "$state/ca.crt" >/dev/null
if [ -z "$DISPLAY" ]; then
    Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 &
    pids="$pids $!"
    export DISPLAY=:77
    sleep 1
fi
PATH="$here:$PATH" http_proxy=http://127.0.0.1:$port mono "$exe"
# A language switch restarts the program in a new process (as mono-sgen): wait for that one too.
while pgrep -f "$exe" >/dev/null; do sleep 1; done
