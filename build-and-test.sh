#!/bin/sh
# Builds the library, the stand-in, the example and the tests, then runs the tests under Mono
# (inside a virtual X display, since some jobs create Windows Forms controls).
set -e
cd "$(dirname "$0")"
dotnet build ZenbeLio.slnx -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
exec xvfb-run -a mono "$runner" tests/bin/Release/net48/ZenbeLio.Tests.dll -noshadow -parallel none "$@"
