#!/usr/bin/env bash
# run.sh test  - installs what is needed, builds everything, starts the directory server and the
#                site, runs the tests and stops both
# run.sh start - installs, starts the directory server and the site, and prints the URLs to open
# run.sh stop  - stops both
set -euo pipefail
cd "$(dirname "$0")"
export MONO_ENV_OPTIONS=--debug
stop() { bash scripts/site.sh stop; bash scripts/directory.sh stop; }
case "${1:-}" in
  start)
    bash scripts/install.sh
    bash scripts/directory.sh start
    bash scripts/site.sh start
    echo "open http://127.0.0.1:${NORTETOR_PORT:-8080}/ : the new-hire forms, their workflow and task pages" ;;
  stop) stop ;;
  test)
    bash scripts/install.sh
    mkdir -p .run
    dotnet build NorteTor.slnx -nologo -v q
    trap stop EXIT
    bash scripts/directory.sh start
    bash scripts/site.sh start
    set +e
    dotnet test NorteTor.slnx --no-build -nologo 2>&1 | tee .run/test.log
    status=${PIPESTATUS[0]}
    set -e
    summary=$(grep -E '(Passed|Failed)!' .run/test.log | tail -1)
    passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$summary")
    failed=$(sed -nE 's/.*Failed: *([0-9]+).*/\1/p' <<<"$summary")
    echo "${passed:-0} passed, ${failed:-1} failed"
    exit $status ;;
  *) echo "usage: bash run.sh test|start|stop" >&2; exit 2 ;;
esac
