#!/usr/bin/env bash
# Builds the program and the SQL Server stand-in, starts the stand-in on the data file $1
# (fingerprint.db when not given) at the port of App.config's connection string, then the program.
set -e
cd "$(dirname "$0")"
dotnet build stubs/SqlServer -v q -nologo
dotnet build src/DLLsSampleCSharp -v q -nologo
port=$(grep -o '127\.0\.0\.1,[0-9]*' src/DLLsSampleCSharp/App.config | cut -d, -f2)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "${1:-fingerprint.db}" "$port" &
server=$!
trap 'kill $server' EXIT
for i in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
mono src/DLLsSampleCSharp/bin/Debug/net48/DLLsSampleCSharp.exe
