#!/usr/bin/env bash
# Builds and starts the stand-in servers in the background — identity http://127.0.0.1:5081,
# API + update feed http://127.0.0.1:5080 (/updates), RTMP origin 127.0.0.1:1935 — and waits
# until all three ports answer. Arguments go to the stand-ins (--data-dir DIR, --settings FILE).
# The operator console reads the FIFO named by SOLNONIX_STUB_CONSOLE, e.g.
#   echo "gain mod-1 0.8 0.3 home-end" > /tmp/solnonix-stand-ins.in
# Stop it with: kill <pid printed below>.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
log="${SOLNONIX_STUB_LOG:-${TMPDIR:-/tmp}/solnonix-stand-ins.log}"
console="${SOLNONIX_STUB_CONSOLE:-${TMPDIR:-/tmp}/solnonix-stand-ins.in}"

input="${SOLNONIX_STUB_INPUT_WAV:-${TMPDIR:-/tmp}/solnonix-input.wav}"
# The stand-in audio devices capture this file: 440 Hz on the left channel, 660 Hz on the right.
[ -f "$input" ] || ffmpeg -v error -y -f lavfi -i "sine=f=440:d=30" -f lavfi -i "sine=f=660:d=30" \
  -filter_complex "[0][1]amerge=inputs=2" -ar 48000 "$input"

dotnet build "$here/Servers" -nologo -v q
rm -f "$console" && mkfifo "$console"
# Opened read-write, so the stand-ins never see end-of-input while nobody writes to the FIFO.
nohup dotnet "$here/Servers/bin/Debug/net10.0/SolnoNix.Stubs.Servers.dll" "$@" <>"$console" >"$log" 2>&1 &
pid=$!

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for _ in $(seq 1 120); do
  if answers 5080 && answers 5081 && answers 1935; then
    echo "stand-ins up: pid $pid, log $log, console $console"
    echo "export SOLNONIX_API_URL=http://127.0.0.1:5080 SOLNONIX_IDENTITY_URL=http://127.0.0.1:5081 SOLNONIX_UPDATE_FEED=http://127.0.0.1:5080/updates SOLNONIX_ORIGIN_HOST=127.0.0.1 SOLNONIX_STUB_INPUT_WAV=$input"
    exit 0
  fi
  kill -0 "$pid" 2>/dev/null || { cat "$log"; exit 1; }
  sleep 0.5
done
echo "stand-ins didn't answer in 60 s; log: $log" >&2
kill "$pid"
exit 1
