#!/bin/sh
# Builds the program, the library, its example and the tests, and runs the tests under Xvfb. The tests'
# build is the bin folder of a stand-in installation at tests/home, which the tests lay with stubs/setup.
set -e
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/tests/Tests.csproj"
cd /
MONO_IOMAP=all PATH="$top/stubs:$PATH" xvfb-run -a dotnet test "$top/tests/Tests.csproj" --no-build
