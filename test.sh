#!/usr/bin/env bash
# Builds the installer, the stand-ins and the tests, then runs all tests: xunit under mono, inside
# xvfb-run (the window tests start the exe).
set -eu
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/tests/LanveTro-Installer.Tests.csproj" -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$top/tests/bin/Debug/net48/LanveTro-Installer.Tests.dll" -noshadow "$@"
