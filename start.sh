#!/bin/sh
# Builds the program, lays the stand-in installation at installation/ with the program in its bin
# folder, and opens the main window (under Xvfb when there is no display).
set -e
top=$(cd "$(dirname "$0")" && pwd)
"$top/stubs/setup" "$top/installation"
dotnet build "$top/src/RalriVel/RalriVel.csproj" -o "$top/installation/bin"
cd /
export MONO_IOMAP=all PATH="$top/stubs:$PATH"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$top/installation/bin/RalriVel.exe"
fi
exec mono "$top/installation/bin/RalriVel.exe"
