#!/usr/bin/env bash
# Starts the background server here, as users run it: built, with the companion stand-ins
# beside it, user32's stand-in on LD_LIBRARY_PATH and a placeholder Bonjour under ProgramFiles.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
server=$here/../MediaBackgroundServer
dotnet build -nologo -v q "$server/MediaBackgroundServer.csproj"
bash "$here/build.sh"
for file in "$here"/bin/*.exe; do
    # A companion that is still running keeps its file: it can't be overwritten, nor replaced
    # without losing the name that the server finds it by.
    cmp -s "$file" "$server/bin/Debug/net48/${file##*/}" || cp "$file" "$server/bin/Debug/net48/"
done
export LD_LIBRARY_PATH=$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export ProgramFiles=$here/ProgramFiles
export MONO_IOMAP=all
cd "$server/bin/Debug/net48"
exec xvfb-run -a mono MediaBackgroundServer.exe
