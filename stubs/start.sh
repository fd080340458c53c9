#!/bin/sh
# Starts the program here the way a user would run it: builds it, brings up the stand-ins
# (stubs/up.sh), maps the Win32 DLLs to the stand-in library beside the exe, and runs it under
# Mono on $DISPLAY, or on a new Xvfb at :50 when there is no display. Arguments go to the
# program (e.g. --self-test --result-file=/tmp/st.txt).
set -eu
cd "$(dirname "$0")/.."
sh stubs/up.sh
dotnet build src/PriteTro.csproj -c Debug -nologo -v q
sh stubs/win32/build.sh src/bin/Debug/net48 >/dev/null
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :50 -screen 0 1280x800x24 >/dev/null 2>&1 &
    export DISPLAY=:50
    sleep 1
fi
cd src/bin/Debug/net48
exec mono PriteTro.exe "$@"
