#!/usr/bin/env bash
# Starts the DAD 141 Programmer with the stand-ins of this folder, so every job can be tried by hand:
# - the DAD 141 stand-in (Dad141Device, AD 3, in its application) on 127.0.0.1:2323, on UDP 502
#   and on the device end of a socat serial pair whose program end is /dev/ttyUSB14;
# - modemlines.c preloaded, standing in for the serial adapter's DTR/RTS lines;
# - XDG_DATA_HOME at /tmp/dad141-run/xdg, holding DAD141Program.conf (127.0.0.1:2323, /dev/ttyUSB14);
# - an example file /tmp/dad141-run/example.hex over two 64 KiB pages.
# Programmed images land in /tmp/dad141-run/dad141.bin, the stand-in's log in device.log.
# Without a DISPLAY it starts Xvfb on :99 first. In File > DAD141.., search on the loopback adapter only.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/dad141-run
mkdir -p "$run/xdg/SelreTra"
dotnet build "$here/../DAD141Program.sln" -nologo -v q
gcc -shared -fPIC -o "$run/libmodemlines.so" "$here/modemlines.c" -ldl
[ -f "$run/xdg/SelreTra/DAD141Program.conf" ] || cp "$here/DAD141Program.conf" "$run/xdg/SelreTra/"
if [ ! -f "$run/example.hex" ]; then
  head -c 4096 /dev/urandom > "$run/example.bin"
  objcopy -I binary -O ihex --change-addresses 0xF800 "$run/example.bin" "$run/example.hex"
fi
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1024x768x24 & pids+=($!)
  export DISPLAY=:99
fi
socat pty,raw,echo=0,link=/dev/ttyUSB14 pty,raw,echo=0,link="$run/device-tty" & pids+=($!)
while [ ! -e "$run/device-tty" ] || [ ! -e /dev/ttyUSB14 ]; do sleep 0.1; done
mono "$here/Dad141Device/bin/Debug/net48/Dad141Device.exe" --tcp 2323 --serial "$run/device-tty" \
  --ad 3 --image "$run/dad141.bin" > "$run/device.log" 2>&1 & pids+=($!)
cd "$here/../src/DAD141Program/bin/Debug/net48"
MONO_IOMAP=all XDG_DATA_HOME="$run/xdg" LD_PRELOAD="$run/libmodemlines.so" mono DAD141Program.exe
