#!/bin/sh
# Builds the program, the library, its example and the tests, and runs the tests under Xvfb. The tests'
# build is the bin folder of a stand-in installation at tests/home, which the tests lay with stubs/setup.
# -noreset: Xvfb resets when its last client leaves, and Mono's window code reconnects at once; a
# reconnect that meets the reset fails with "Could not open display".
set -e
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/tests/Tests.csproj"
cd /
MONO_IOMAP=all PATH="$top/stubs:$PATH" xvfb-run -a -s -noreset dotnet test "$top/tests/Tests.csproj" --no-build
