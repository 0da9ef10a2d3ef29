#!/usr/bin/env bash
# Builds the service and its tests, starts what the tests talk to, and runs them under Mono.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/CloudDataRecoveryService.Tests.csproj -nologo -v q
stubs/start.sh
tests/setup-firebird.sh
cd tests/bin/Debug/net48
MONO_IOMAP=all mono xunit.console.exe CloudDataRecoveryService.Tests.dll -noshadow
