#!/bin/bash
# Builds the program and its tests, starts the stand-in hosts of stubs/, runs the tests under an X
# display with a fresh HOME, and ends with the line "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build tests/VideoManager.Tests.csproj -nologo -v q -clp:ErrorsOnly
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export HOME=$(mktemp -d)
state=$HOME/stand-ins
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/hosts.py "$state" "$port" 2>"$HOME/hosts.log" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$HOME"' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
cert-sync --user "$state/ca.crt" >/dev/null
export STANDIN_STATE=$state http_proxy=http://127.0.0.1:$port
set +e
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Debug/net48/VideoManager.Tests.dll -parallel none -noappdomain "$@" > "$HOME/tests.log" 2>&1 &
runner_pid=$!
tail -f "$HOME/tests.log" --pid=$runner_pid &
# Mono can hang at exit while the program's background requests are still open: once the totals
# are out, give it 30 s, then end it. 30 minutes at most in all.
for i in $(seq 1800); do
    kill -0 $runner_pid 2>/dev/null || break
    if grep -q 'Total: [0-9]' "$HOME/tests.log"; then
        for j in $(seq 30); do kill -0 $runner_pid 2>/dev/null || break; sleep 1; done
        break
    fi
    sleep 1
done
pkill -P $runner_pid 2>/dev/null; kill $runner_pid 2>/dev/null
wait $runner_pid 2>/dev/null
sleep 1
totals=$(grep -E 'Total: [0-9]+' "$HOME/tests.log" | tail -1)
[ -n "$totals" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(echo "$totals" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$totals" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$totals" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$totals" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
