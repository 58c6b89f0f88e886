#!/usr/bin/env bash
# Builds the library, its tests and example, and runs them against the private MariaDB stand-in
# for Oracle. Installs Debian's mono-complete and mariadb-server when missing.
# usage: ./build.sh test | example
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null && command -v xsd >/dev/null || need+=(mono-complete)
command -v mariadbd >/dev/null || need+=(mariadb-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# The port is the one the hosts' settings name.
port=$(grep -o 'Port=[0-9]*' tests/App.config | head -1 | cut -d= -f2)
bash db/server.sh "$port"
dotnet build ISRCorporateBase.slnx -nologo -v q -clp:NoSummary

case "${1:-test}" in
  test)
    packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
    set +e
    for try in 1 2; do
      mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/ISRCorporateBase.Tests.dll | tee out/tests.log
      status=${PIPESTATUS[0]}
      # Mono 6.8 now and then dies of a signal while loading types; such a run is run again once.
      [ "$status" -lt 128 ] && break
      echo "The test runner died (exit $status); running the tests again."
    done
    set -e
    # The closing line in the plain form: N passed, N failed.
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests.log |
      awk '{ print "Tests: " $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped" }'
    exit "$status"
    ;;
  example)
    mono example/bin/Debug/net48/Example.exe
    ;;
  *)
    echo "usage: ./build.sh test | example" >&2
    exit 2
    ;;
esac
