#!/usr/bin/env bash
# Builds both parts (with the stand-ins in stubs/), the tests and the example, then runs every test under Mono.
# Usage: ./build.sh
set -eo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build FireRender.sln -c Release -nologo -v q
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/FireRender.Tests/bin/Release/net48/FireRender.Tests.dll -parallel none
