#!/bin/sh
# Builds the Win32 stand-in (libpritetro-win32.so, here in stubs/win32/) and, for every directory
# given, maps user32.dll, gdi32.dll, dwmapi.dll, kernel32.dll and winspool.drv to it in
# <dir>/PriteTro.exe.config for Mono. Whatever else the config holds is kept.
# Linux only: never ship these dllmap lines to Windows (they are not in App.config).
#
#   stubs/win32/build.sh [DIR ...]     e.g. stubs/win32/build.sh src/bin/Debug/net48
set -eu

here=$(cd "$(dirname "$0")" && pwd)
lib="$here/libpritetro-win32.so"

gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o "$lib" "$here/win32stub.c" -lcups

for dir in "$@"; do
    mkdir -p "$dir"
    python3 - "$dir/PriteTro.exe.config" "$lib" <<'EOF'
import os, sys
import xml.etree.ElementTree as ET

path, lib = sys.argv[1], sys.argv[2]
dlls = ["user32.dll", "gdi32.dll", "dwmapi.dll", "kernel32.dll", "winspool.drv"]

if os.path.exists(path) and os.path.getsize(path) > 0:
    parser = ET.XMLParser(target=ET.TreeBuilder(insert_comments=True))
    root = ET.parse(path, parser).getroot()
else:
    root = ET.Element("configuration")

# replace earlier mappings of the same dlls, keep everything else
for old in [e for e in root.findall("dllmap") if e.get("dll", "").lower() in dlls]:
    root.remove(old)
for dll in dlls:
    ET.SubElement(root, "dllmap", {"dll": dll, "target": lib})

ET.indent(root, space="  ")
with open(path, "wb") as f:
    f.write(b'<?xml version="1.0" encoding="utf-8"?>\n')
    f.write(ET.tostring(root, encoding="utf-8"))
    f.write(b"\n")
EOF
    echo "dllmap -> $lib in $dir/PriteTro.exe.config"
done
