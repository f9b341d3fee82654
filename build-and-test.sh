#!/bin/bash
# Builds everything (the C stand-ins, then the solution) and runs the tests under Mono
# with the instrument stand-in and the modem-control-line library, under Xvfb when there is no display, without
# shadow copies: HidSharp.dll.config and libudevhidraw.so must stay beside HidSharp.dll.
set -euo pipefail
cd "$(dirname "$0")"

mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/libmodemlines.so stubs/modemlines.c -ldl

dotnet build EvdavioInstruments.slnx

XUNIT_CONSOLE="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export LD_PRELOAD="$PWD/stubs/bin/libmodemlines.so"
cd tests/bin/Debug/net48
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a mono "$XUNIT_CONSOLE" Tests.dll -noshadow "$@"
fi
mono "$XUNIT_CONSOLE" Tests.dll -noshadow "$@"
