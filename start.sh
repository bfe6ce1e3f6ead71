#!/usr/bin/env bash
# The start: builds, makes a site, serves it with the stand-in server on 127.0.0.1 (PORT, 8080 by default),
# points the scripts' addresses at it and runs the launcher's example; the server stops when the example ends.
set -eu
cd "$(dirname "$0")"
port=${PORT:-8080}
dotnet build example -nologo -v q && dotnet build stubs/Server -nologo -v q
site=$(mktemp -d)
mono stubs/Server/bin/Debug/net48/StandInServer.exe --make-site "$site"
mono stubs/Server/bin/Debug/net48/StandInServer.exe "$site" "$port" &
server=$!
trap 'kill $server' EXIT
LAUNCHER_SERVER=http://127.0.0.1:$port mono example/bin/Debug/net48/Example.exe 2>player.log
