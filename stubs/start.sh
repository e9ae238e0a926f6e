#!/usr/bin/env bash
# Starts FlashHex2 with its stand-ins, built first: the flash server stand-in (stubs/FlashServer)
# on 127.0.0.1, reached through http_proxy, and the programmer stand-in (stubs/Programmer) at the
# far end of a pseudo-terminal that socat links as COM7 in the program's folder, with the
# LD_PRELOAD library stubs/ptyfix.c so that Mono opens it. Both stand-ins end when the window closes.
# Settings: FLASHSERVER_PORT (8123), PROGRAMMER_SERIAL (4660), DEVICE_SERIAL (7340033).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/FlashHex.slnx" -v q -nologo
gcc -shared -fPIC -o "$root/stubs/ptyfix.so" "$root/stubs/ptyfix.c" -ldl
port=${FLASHSERVER_PORT:-8123}
app=$root/FlashHex2/bin/Debug/net48
cd "$app"
mono "$root/stubs/FlashServer/bin/Debug/net48/FlashServer.exe" "$port" &
server=$!
socat pty,raw,echo=0,link=COM7 EXEC:"mono $root/stubs/Programmer/bin/Debug/net48/Programmer.exe ${PROGRAMMER_SERIAL:-4660} ${DEVICE_SERIAL:-7340033} 1 $app/image.bin" &
programmer=$!
trap 'kill $server $programmer' EXIT
sleep 1
MONO_IOMAP=all LD_PRELOAD=$root/stubs/ptyfix.so http_proxy=http://127.0.0.1:$port mono FlashHex2.exe
