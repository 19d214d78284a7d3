#!/bin/bash
# Builds the program, the stand-ins and the tests, serves stubs/www, runs every test under Xvfb and
# stops the server again.
set -e
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
python3 -m http.server 8000 --bind 127.0.0.1 --directory stubs/www >/dev/null 2>&1 &
web=$!
trap 'kill $web' EXIT
sleep 1
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/ZalraRa.Tests.dll
