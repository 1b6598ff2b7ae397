#!/usr/bin/env bash
# Публикует Tunnel для Windows со стенд-ин ядрами в папке core и запускает его под Wine.
# Консоль вместо окна: строка stdin — сообщение странице, строка stdout — сообщение от неё.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/wine.sh
publish src out/app
cores out/app
exec timeout --foreground "${TUNNEL_TIMEOUT:-12h}" wine out/app/Tunnel.exe "$@"
