#!/usr/bin/env bash
# Starts the stand-ins, runs the command it is given, stops them and exits with the command's code.
#  - the serial line: a socat pty pair, and ptyioctl.so (LD_PRELOAD) so that Mono's SerialPort opens a pty;
#  - the reader module stand-in (ReaderModule) on one end; NFC_PORT names the other end for the command;
#  - pcscd with vsmartcard's reader "Virtual PCD 00 00", and the card stand-in (VirtualCard) in it.
# Usage: stubs/run.sh COMMAND [ARGS...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
tmp=$(mktemp -d)
pids=()
stop() { kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; rm -rf "$tmp"; }
trap stop EXIT
# waits for FILE to hold TEXT
await() { for _ in $(seq 300); do grep -qs "$2" "$1" && return 0; sleep 0.1; done; echo "run.sh: $1 never showed $2" >&2; exit 1; }

gcc -shared -fPIC -o "$tmp/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
for stub in ReaderModule VirtualCard; do
  dotnet build -nologo -v q -o "$tmp/$stub" "$here/$stub/$stub.csproj" >"$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
done

socat pty,raw,echo=0,link="$tmp/port" pty,raw,echo=0,link="$tmp/module" & pids+=($!)
for _ in $(seq 100); do [ -e "$tmp/port" ] && [ -e "$tmp/module" ] && break; sleep 0.1; done
dotnet "$tmp/ReaderModule/ReaderModule.dll" "$tmp/module" >"$tmp/module.log" & pids+=($!)
await "$tmp/module.log" ready

if ! pgrep -x pcscd >/dev/null; then
  pcscd --foreground >"$tmp/pcscd.log" 2>&1 & pids+=($!)
fi
dotnet "$tmp/VirtualCard/VirtualCard.dll" >"$tmp/card.log" & pids+=($!)
await "$tmp/card.log" ready

NFC_PORT="$tmp/port" LD_PRELOAD="$tmp/ptyioctl.so" "$@"
