#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: the Windows API library, and with "all" also Steam and the
# game as Mono programs (the game for x64, as GameInstall requires).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -o out/libbelvotix-winapi.so winapi/winapi.c
if [ "${1:-}" = all ]; then
  mcs -nologo -out:out/steam.exe steam/Steam.cs Rerun.cs
  mcs -nologo -platform:x64 -out:out/DuneSandbox.exe game/Game.cs game/Save.cs Rerun.cs
  cp out/DuneSandbox.exe out/DuneSandbox-Win64-Shipping.exe
fi
