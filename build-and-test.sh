#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LorroTix.sln -c Release -nologo -v q
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/LorroTix.Tests/bin/Release/net48/LorroTix.Tests.dll -noshadow -parallel none
