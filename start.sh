#!/bin/bash
# Builds everything, starts the player stand-in on 127.0.0.1:10000 with its movies, then the host
# stand-in on a fresh config folder pointed at it. The player stand-in stops when the host quits.
set -e
cd "$(dirname "$0")"
dotnet build KaleidescapeMediaInterface.slnx
mono stubs/PlayerStandIn/bin/Debug/net48/PlayerStandIn.exe 10000 stubs/PlayerStandIn/movies.json &
trap "kill $!" EXIT
sleep 1
mono stubs/Host/bin/Debug/net48/Host.exe src/bin/Debug/net48/KaleidescapeMediaInterface.dll "$(mktemp -d)" 127.0.0.1 10000
