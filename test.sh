#!/bin/bash
# Builds the program, the stand-ins for Windows (stubs/) and the tests, and runs the tests under
# Mono and Xvfb. Their files go to a fresh HOME, so no run touches real settings or history.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh >/dev/null
export MONO_CONFIG="$PWD/stubs/out/mono.config" MONO_IOMAP=all
export HOME="$(mktemp -d)"
xvfb-run -a -s "-screen 0 1400x1000x24" dotnet test tests/BtBattery.Tests.csproj -nologo "$@"
