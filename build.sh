#!/usr/bin/env bash
# Builds both programs into out/ and the tests, then runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/FilePw.Tests/FilePw.Tests.csproj -c Release -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd tests/FilePw.Tests/bin/Release/net48
MONO_IOMAP=all xvfb-run -a mono "$runner" FilePw.Tests.dll -parallel none
