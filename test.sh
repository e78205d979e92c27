#!/bin/sh
# Builds both programs and the tests, then runs the tests under Mono on a virtual display.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
# One test at a time: Mono's WinForms is not for several threads.
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll -parallel none
