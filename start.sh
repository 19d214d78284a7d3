#!/bin/bash
# Builds the launcher and the stand-ins, starts the web and Discord stand-ins, then runs the
# launcher; the stand-ins stop when it exits.
set -e
cd "$(dirname "$0")"
out=src/bin/Debug/net48
dotnet build src -nologo -v q
dotnet build stubs/Game -nologo -v q -o $out
dotnet build stubs/Discord -nologo -v q
python3 -m http.server 8000 --bind 127.0.0.1 --directory stubs/www &
web=$!
mono stubs/Discord/bin/Debug/net48/Discord.exe &
discord=$!
trap 'kill $web $discord' EXIT
mono $out/ZalraRa.exe
# Leaves the presence copy time to send CLOSE before the Discord stand-in stops.
sleep 6
