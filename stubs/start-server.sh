#!/usr/bin/env bash
# Starts the background server here, as users run it: built, with the companion stand-ins
# beside it, user32's stand-in on LD_LIBRARY_PATH and a placeholder Bonjour under ProgramFiles.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
server=$here/../001_MediaBackgroundServer
dotnet build -nologo -v q "$server/MediaBackgroundServer.csproj"
bash "$here/build.sh"
cp "$here"/bin/*.exe "$server/bin/Debug/net48/"
export LD_LIBRARY_PATH=$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export ProgramFiles=$here/ProgramFiles
export MONO_IOMAP=all
cd "$server/bin/Debug/net48"
exec xvfb-run -a mono MediaBackgroundServer.exe
