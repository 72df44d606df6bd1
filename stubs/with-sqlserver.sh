#!/usr/bin/env bash
# Installs Mono where it is missing, builds the SQL Server stand-in (stubs/SqlServer), starts it on
# 127.0.0.1:14330 with a fresh SQLite file, runs the given command, then stops the stand-in.
# The user and password are the ones that tests/App.config and example/App.config hold encrypted.
set -eu
cd "$(dirname "$0")/.."
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel; }
dotnet build stubs/SqlServer -nologo -v q
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 valbeza_app 'Sales#2026pw' "$data/sales.db" &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
for _ in $(seq 100); do (echo >/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
"$@"
