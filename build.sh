#!/usr/bin/env bash
# ./build.sh           builds everything (dotnet, for net48)
# ./build.sh test      builds, then runs all the tests under Mono
# ./build.sh example   builds, then runs the library example
# ./build.sh run       builds, then starts TcpSpy
# Without a DISPLAY, test and example run inside xvfb-run: WinForms needs a display.
set -euo pipefail
cd "$(dirname "$0")"

display() {
    if [ -z "${DISPLAY:-}" ]; then
        xvfb-run -a "$@"
    else
        "$@"
    fi
}

dotnet build TcpSpy.slnx -nologo -v q -clp:NoSummary

case "${1:-}" in
    test)
        packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
        runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
        set +e
        display timeout 600 mono "$runner" tests/bin/Debug/Tests.dll -parallel none -noappdomain | tee tests/bin/test-output.txt
        status=${PIPESTATUS[0]}
        set -e
        # One plain closing line: "Tests: N passed, N failed".
        grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' tests/bin/test-output.txt | tail -1 |
            awk -F'[:,] *' '{ printf "Tests: %d passed, %d failed\n", $2 - $4 - $6 - $8, $4 + $6 }'
        exit "$status"
        ;;
    example)
        display mono examples/LibraryExample/bin/Debug/LibraryExample.exe
        ;;
    run)
        display mono src/TcpSpy/bin/Debug/TcpSpy.exe
        ;;
esac
