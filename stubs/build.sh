#!/bin/bash
# Builds the Win32 stand-ins (win32/*.c) into out/ and writes out/mono.config: the system's Mono
# config plus dllmaps that send user32.dll, shell32.dll and cfgmgr32.dll to them. Mono maps
# kernel32.dll to itself and its own libraries use it, so only the functions stood in for are
# mapped from there. Run the program with MONO_CONFIG=stubs/out/mono.config.
set -e
cd "$(dirname "$0")"
OUT="$PWD/out"
mkdir -p "$OUT"
for dll in user32 shell32 kernel32 cfgmgr32; do
    gcc -shared -fPIC -O2 -Wall -o "$OUT/lib$dll.so" "win32/$dll.c"
done
{
    sed '/<\/configuration>/d' /etc/mono/config
    for dll in user32 shell32 cfgmgr32; do
        echo "	<dllmap dll=\"i:$dll.dll\" target=\"$OUT/lib$dll.so\" os=\"!windows\"/>"
    done
    echo "	<dllmap dll=\"i:kernel32.dll\">"
    for fn in GetSystemPowerStatus SetProcessWorkingSetSize GetCurrentPackageFullName; do
        echo "		<dllentry dll=\"$OUT/libkernel32.so\" name=\"$fn\" target=\"$fn\"/>"
    done
    echo "	</dllmap>"
    echo "</configuration>"
} > "$OUT/mono.config"
echo "stand-ins built in $OUT"
