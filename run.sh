#!/bin/bash
# Builds NordaDex with its stand-ins, then runs the tests (./run.sh test) or starts the program
# (./run.sh start). Both bring up the stand-ins through stubs/setup.sh and take them down after.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export NORDADEX_STATE="${NORDADEX_STATE:-/var/lib/nordadex-stubs}"
export NORDADEX_PACKAGE_ROOT="${NORDADEX_PACKAGE_ROOT:-$NORDADEX_STATE/WindowsApps}"
# A machine without a locale (C, POSIX) runs as en-US, so that regions and languages have a value.
case "${LANG:-C}" in C | C.* | POSIX) export LANG=en_US.UTF-8 ;; esac
# Build and setup messages go to standard error: standard output is the page console.
dotnet build NordaDex.slnx -nologo -v q -clp:ErrorsOnly </dev/null >&2
# A test run starts the services with nothing received yet.
[ "${1:-}" = test ] && rm -rf "$NORDADEX_STATE/services"
stubs/setup.sh up </dev/null >&2
trap "\"$PWD/stubs/setup.sh\" down >&2" EXIT

case "${1:-}" in
    test)
        runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
        # The tests keep their user data (registry, protected storage, credentials) in a home of their own.
        # A run that ends before writing its results (the X server was not there for it) runs again.
        for attempt in 1 2; do
            rm -rf TestResults/home TestResults/results.xml && mkdir -p TestResults/home
            status=0
            HOME="$PWD/TestResults/home" timeout 1200 xvfb-run -a mono "$runner" \
                tests/NordaDex.Tests/bin/Debug/NordaDex.Tests.dll -noappdomain -xml TestResults/results.xml || status=$?
            [ -f TestResults/results.xml ] && break
        done
        exit $status
        ;;
    start)
        # Standard input and output are the page console; further arguments go to the program.
        shift
        if [ -n "${DISPLAY:-}" ]; then
            mono NordaDex/bin/Debug/NordaDex.exe "$@"
        else
            xvfb-run -a mono NordaDex/bin/Debug/NordaDex.exe "$@"
        fi
        ;;
    *)
        echo "usage: $0 test|start [program arguments]" >&2
        exit 2
        ;;
esac
