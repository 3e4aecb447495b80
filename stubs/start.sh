#!/usr/bin/env bash
# Starts the launcher with its stand-ins: builds both, lays out run/Launcher (BelvoTix.exe, its
# dllmap config, the stand-in Windows API library, Runtime, Mods seeded with the example mods)
# and run/Steam (Steam and the game), maps the Nexus and release host names to 127.0.0.1 with a
# certificate Mono trusts, starts the HTTPS stand-in and Steam, and runs mono BelvoTix.exe on the
# current DISPLAY. Arguments go to the launcher, so the command-line uses work through it too.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
run="$repo/run"
launcher="$run/Launcher" steam="$run/Steam"
game="$steam/steamapps/common/DuneAwakening"
bash "$repo/stubs/build.sh" all >&2
dotnet build -nologo -v q -c Release "$repo/src/BelvoTix.csproj" -o "$launcher" >&2
cp "$repo/stubs/out/libbelvotix-winapi.so" "$launcher/"
cp "$repo/stubs/BelvoTix.exe.config" "$launcher/"
mkdir -p "$launcher/Runtime" "$game/DuneSandbox/Binaries/Win64"
cp -r "$repo/stubs/Runtime/." "$launcher/Runtime/"
[ -d "$launcher/Mods" ] || cp -r "$repo/stubs/mods" "$launcher/Mods"
cp "$repo/stubs/out/steam.exe" "$steam/"
cp "$repo/stubs/out/DuneSandbox.exe" "$game/"
cp "$repo/stubs/out/DuneSandbox-Win64-Shipping.exe" "$game/DuneSandbox/Binaries/Win64/"
: > "$game/DuneSandbox/Binaries/Win64/steam_api64.dll"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$steam" > "$steam/steamapps/libraryfolders.vdf"
printf '"AppState"\n{\n\t"appid"\t\t"1172710"\n\t"name"\t\t"Dune: Awakening"\n\t"installdir"\t\t"DuneAwakening"\n\t"buildid"\t\t"27097626"\n}\n' > "$steam/steamapps/appmanifest_1172710.acf"

# Example ZIPs: two mod folders, bare mod files, and one with an entry that leaves its folder.
mkdir -p "$run/zips"
python3 - "$repo/stubs/mods" "$run/zips" <<'PY'
import os, sys, zipfile
mods, out = sys.argv[1], sys.argv[2]
def add(archive, folder, prefix):
    for base, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(base, name)
            archive.write(path, prefix + os.path.relpath(path, folder).replace(os.sep, "/"))
with zipfile.ZipFile(os.path.join(out, "TwoMods.zip"), "w") as z:
    add(z, os.path.join(mods, "LuaHello"), "Pack/LuaHello/"); add(z, os.path.join(mods, "PakRetexture"), "Pack/PakRetexture/")
with zipfile.ZipFile(os.path.join(out, "BareFiles.zip"), "w") as z:
    add(z, os.path.join(mods, "SettingsDemo"), "")
with zipfile.ZipFile(os.path.join(out, "DotDot.zip"), "w") as z:
    add(z, os.path.join(mods, "LuaHello"), "LuaHello/"); z.writestr("../outside.txt", "refused")
PY

# The Nexus and release host names, and a certificate for them that Mono trusts.
hosts="api.nexusmods.com files.nexus-cdn.com www.nexusmods.com www.launcher-maker.example"
grep -q "belvotix stand-ins" /etc/hosts || echo "127.0.0.1 $hosts # belvotix stand-ins" >> /etc/hosts
if [ ! -f "$run/cert/cert.pem" ]; then
  mkdir -p "$run/cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BelvoTix stand-ins $(date +%Y%m%d%H%M%S%N)" \
    -addext "subjectAltName=$(echo $hosts | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$run/cert/key.pem" -out "$run/cert/cert.pem" 2>/dev/null
  cert-sync --quiet --user "$run/cert/cert.pem" >&2
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  nohup python3 "$repo/stubs/nexus/server.py" "$run/cert/cert.pem" "$run/cert/key.pem" > "$run/nexus.log" 2>&1 &
fi
pgrep -x steam >/dev/null || { nohup mono "$steam/steam.exe" > "$run/steam.log" 2>&1 & sleep 2; }

export MONO_IOMAP=all LD_LIBRARY_PATH="$launcher"
cd "$launcher"
exec mono BelvoTix.exe "$@"
