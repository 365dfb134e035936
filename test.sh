#!/usr/bin/env bash
# Builds the program, the library, the stand-ins and the tests into bin/, then runs the tests
# there (in-process, under Xvfb) with the serial stand-in preloaded.
set -e
cd "$(dirname "$0")"
dotnet build
gcc -shared -fPIC -o bin/modemlines.so stubs/modemlines.c -ldl
cd bin
MONO_IOMAP=all xvfb-run -a env LD_PRELOAD="$PWD/modemlines.so" mono nunit3-console.exe --inprocess --noresult Tests.dll "$@"
