#!/bin/bash
# Starts the program here: builds it and the stand-ins for Windows (stubs/), then runs it under
# Mono, under Xvfb when there is no display. Options are passed on: bash run.sh --simstack --poll 5
set -e
cd "$(dirname "$0")"
bash stubs/build.sh >/dev/null
dotnet build src/BtBattery.csproj -nologo -v q >/dev/null
export MONO_CONFIG="$PWD/stubs/out/mono.config" MONO_IOMAP=all
EXE=src/bin/Debug/net48/BluetoothBattery.exe
if [ -n "$DISPLAY" ]; then exec mono "$EXE" "$@"; fi
exec xvfb-run -a -s "-screen 0 1400x1000x24" mono "$EXE" "$@"
