#!/usr/bin/env bash
# Собирает программу, тесты и стенд-ин ядра, запускает тесты под Wine; код выхода — тестов.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/wine.sh
publish tests/Tunnel.Tests out/tests
cores out/tests
data=$(mktemp -d)
# TUNNEL_DATA задаётся до первого обращения к AppPaths, в виде пути Windows (диск Z: — корень Linux)
export TUNNEL_DATA="Z:${data//\//\\}"
set +e
timeout 1500 wine out/tests/Tunnel.Tests.exe "$@" 2>&1 | tee out/tests.log
code=${PIPESTATUS[0]}
wineserver -k 2>/dev/null
rm -rf "$data"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' out/tests.log | tail -1 |
    { read -r total errors failed && echo "tests: $((total - failed)) passed, $((failed + errors)) failed"; } || true
exit "$code"
