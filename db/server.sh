#!/usr/bin/env bash
# Starts the private MariaDB server that stands in for Oracle (Oracle mode, 127.0.0.1, the port
# given) unless it runs already, and loads db/oracle.sql with db/isr into database ISR and with db/wf
# into WF afresh.
# Touches no system configuration: data, socket and log live in out/mariadb.
# usage: db/server.sh PORT
set -euo pipefail
port=${1:?port}
here=$(cd "$(dirname "$0")" && pwd)
run=$(dirname "$here")/out/mariadb
sock=$run/mariadb.sock
client=(mariadb --no-defaults --socket="$sock" -uroot)

if ! "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1; then
  if [ ! -d "$run/data/mysql" ]; then
    mkdir -p "$run"
    mariadb-install-db --no-defaults --user=root --datadir="$run/data" --auth-root-authentication-method=socket >"$run/install.log" 2>&1
  fi
  mariadbd --no-defaults --user=root --datadir="$run/data" --socket="$sock" --pid-file="$run/mariadb.pid" \
    --log-error="$run/error.log" --bind-address=127.0.0.1 --port="$port" --lower-case-table-names=1 \
    --sql-mode=ORACLE,EMPTY_STRING_IS_NULL --character-set-server=utf8mb4 --collation-server=utf8mb4_bin \
    >>"$run/error.log" 2>&1 &
  for _ in $(seq 1 60); do
    "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1 && break
    sleep 0.5
  done
fi

"${client[@]}" <<SQL
DROP DATABASE IF EXISTS ISR;
DROP DATABASE IF EXISTS WF;
CREATE DATABASE ISR;
CREATE DATABASE WF;
CREATE USER IF NOT EXISTS 'isr'@'127.0.0.1' IDENTIFIED BY 'isr';
GRANT ALL ON ISR.* TO 'isr'@'127.0.0.1';
GRANT ALL ON WF.* TO 'isr'@'127.0.0.1';
SQL
for f in "$here"/oracle.sql "$here"/isr/*.sql; do "${client[@]}" ISR <"$f"; done
for f in "$here"/oracle.sql "$here"/wf/*.sql; do "${client[@]}" WF <"$f"; done
echo "MariaDB (Oracle mode) on 127.0.0.1:$port: ISR and WF loaded"
