#!/bin/bash
# Builds NordaDex with its stand-ins, then runs the tests (./run.sh test) or starts the program
# (./run.sh start). Both bring up the stand-ins through stubs/setup.sh and take them down after.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export NORDADEX_STATE="${NORDADEX_STATE:-/var/lib/nordadex-stubs}"
export NORDADEX_PACKAGE_ROOT="${NORDADEX_PACKAGE_ROOT:-$NORDADEX_STATE/WindowsApps}"
dotnet build NordaDex.slnx -nologo -v q -clp:ErrorsOnly
stubs/setup.sh up
trap 'stubs/setup.sh down' EXIT

case "${1:-}" in
    test)
        runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
        # The tests keep their user data (registry, protected storage, credentials) in a home of their own.
        rm -rf TestResults/home && mkdir -p TestResults/home
        HOME="$PWD/TestResults/home" timeout 1200 xvfb-run -a mono "$runner" \
            tests/NordaDex.Tests/bin/Debug/NordaDex.Tests.dll -noappdomain -xml TestResults/results.xml
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
