#!/usr/bin/env bash
# run.sh test  - installs what is needed, builds everything, starts the directory server and runs the tests
set -euo pipefail
cd "$(dirname "$0")"
export MONO_ENV_OPTIONS=--debug
case "${1:-}" in
  test)
    bash scripts/install.sh
    mkdir -p .run
    dotnet build NorteTor.slnx -nologo -v q
    trap 'bash scripts/directory.sh stop' EXIT
    bash scripts/directory.sh start
    set +e
    dotnet test NorteTor.slnx --no-build -nologo 2>&1 | tee .run/test.log
    status=${PIPESTATUS[0]}
    set -e
    summary=$(grep -E '(Passed|Failed)!' .run/test.log | tail -1)
    passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$summary")
    failed=$(sed -nE 's/.*Failed: *([0-9]+).*/\1/p' <<<"$summary")
    echo "${passed:-0} passed, ${failed:-1} failed"
    exit $status ;;
  *) echo "usage: bash run.sh test" >&2; exit 2 ;;
esac
