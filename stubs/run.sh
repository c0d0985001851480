#!/usr/bin/env bash
# Starts the camera stand-in on a loopback address (its options passed on), then the viewer
# through the firewall host stand-in against that address on the current display; the camera
# stand-in is ended when the window closes. Build first (bash tests/run.sh, or dotnet build).
set -u
cd "$(dirname "$0")/.."
address=127.0.0.2
mono stubs/CameraStandIn/bin/Debug/CameraStandIn.exe "$address" "$@" &
camera=$!
trap 'kill $camera 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/$address/80") 2>/dev/null; do
    kill -0 $camera 2>/dev/null || exit 1
    sleep 0.2
done
PATH="$PWD/stubs/ffmpeg:$PATH" mono stubs/ComHost/bin/Debug/ComHost.exe src/bin/Debug/SDCardView.exe "$address"
