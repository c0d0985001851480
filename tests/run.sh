#!/usr/bin/env bash
# Builds the program, the replacements in stubs/ and the tests, then runs the tests with
# xunit's console runner under Mono on a virtual display (the form's test needs one).
set -eu
cd "$(dirname "$0")/.."
dotnet build SDCardView.slnx -nologo -v quiet
export PATH="$PWD/stubs/ffmpeg:$PATH"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/SDCardView.Tests/bin/Debug/SDCardView.Tests.dll -parallel none
