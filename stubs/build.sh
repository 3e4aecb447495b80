#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: the Windows API library, and (with "all") Steam and the
# game as Mono programs.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -o out/libbelvotix-winapi.so winapi/winapi.c
