#!/usr/bin/env bash
# Builds everything and runs all tests: under Xvfb, with MONO_IOMAP=all, and with the modem-line
# stand-in (modemlines.c) preloaded for the socat serial pairs that the serial tests make.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
lib=$(mktemp -d)/libmodemlines.so
gcc -shared -fPIC -o "$lib" "$root/stubs/modemlines.c" -ldl
export LD_PRELOAD="$lib" MONO_IOMAP=all
# No build node outlives the run, and a run that hangs ends as a failure after 30 minutes.
export MSBUILDDISABLENODEREUSE=1
xvfb-run -a -s "-screen 0 1024x768x24" timeout -k 30 1800 dotnet test "$root/DAD141Program.sln"
