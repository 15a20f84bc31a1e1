#!/bin/bash
# Starts a private MariaDB for the SQL Server stand-in (stubs/SqlServer), not the system service,
# then loads each SQL file given as argument as root over the socket.
# Env: MARIADB_DIR (default /tmp/conexionbd-mariadb), MARIADB_PORT (default 3306).
set -e
DIR=${MARIADB_DIR:-/tmp/conexionbd-mariadb}
PORT=${MARIADB_PORT:-3306}
SOCK=$DIR/mariadb.sock
ping() { mariadb-admin --no-defaults --socket="$SOCK" -uroot ping >/dev/null 2>&1; }

if ! ping; then
  mkdir -p "$DIR"
  [ -d "$DIR/data/mysql" ] || mariadb-install-db --no-defaults --user=root --datadir="$DIR/data" >"$DIR/install.log" 2>&1
  setsid mariadbd --no-defaults --user=root --datadir="$DIR/data" --socket="$SOCK" --port="$PORT" \
    --bind-address=127.0.0.1 --pid-file="$DIR/mariadb.pid" --log-error="$DIR/error.log" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci </dev/null >/dev/null 2>&1 &
  for _ in $(seq 120); do ping && break; sleep 0.5; done
  ping || { echo "MariaDB did not start, see $DIR/error.log" >&2; exit 1; }
fi
for f in "$@"; do mariadb --no-defaults --socket="$SOCK" -uroot --default-character-set=utf8mb4 <"$f"; done
echo "MariaDB on 127.0.0.1:$PORT (socket $SOCK); stop it with: kill \$(cat $DIR/mariadb.pid)"
