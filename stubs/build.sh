#!/usr/bin/env bash
# Builds the stand-ins into a folder (default stubs/bin): libuser32.so, the companion
# programs under their three names, and SetSwitch.exe.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/bin}
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libuser32.so" "$here/user32.c"
gcc -O2 -o "$out/companion" "$here/companion.c"
for name in BRIVERIAWirelessMediaPlayer BRIVERIAInterServer BRIVERIAStreamPlayer; do
    cp "$out/companion" "$out/$name.exe"
done
mcs -nologo -out:"$out/SetSwitch.exe" "$here/SetSwitch.cs"
