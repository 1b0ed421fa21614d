#!/usr/bin/env bash
# Builds the server, installs the sample configuration when the configuration directory has none
# (the server does that at its start) and runs it under Mono until Ctrl+C.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/Server/MTBServer.csproj -c Release
MONO_IOMAP=all exec mono src/Server/bin/Release/net48/MTBServer.exe
