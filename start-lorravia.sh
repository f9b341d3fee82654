#!/bin/bash
# Starts LorraVia on this machine with an instrument stand-in plugged in at /dev/ttyACM0: the model is the
# argument (BQC-4149 by default; "none" plugs in no instrument). Mono gets the modem-control-line library;
# with no DISPLAY, LorraVia runs on an Xvfb display :99. Build first with ./build-and-test.sh.
set -euo pipefail
cd "$(dirname "$0")"
MODEL="${1:-BQC-4149}"
PIDS=()
trap 'for pid in "${PIDS[@]}"; do kill -TERM $pid 2>/dev/null || true; done' EXIT

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 &
    PIDS+=($!)
    export DISPLAY=:99
    echo "LorraVia runs on the Xvfb display :99"
fi

if [ "$MODEL" != none ]; then
    mono stubs/Instrument/bin/Debug/net48/Instrument.exe --model "$MODEL" --port /dev/ttyACM0 --serial 0001 &
    PIDS+=($!)
    for i in $(seq 50); do [ -e /dev/ttyACM0 ] && break; sleep 0.1; done
fi

LD_PRELOAD="$PWD/stubs/bin/libmodemlines.so" mono 003_LorraVia/bin/Debug/net48/LorraVia.exe
