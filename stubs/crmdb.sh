#!/usr/bin/env bash
# Starts the MariaDB (sql_mode=ORACLE) stand-in for the Oracle CRM database and loads an empty schema.
set -euo pipefail

REPO="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
PORT="${CRMDB_PORT:-3306}"
mkdir -p "${CRMDB_DATA:-/tmp/crmdb}"
DATA="$(cd "${CRMDB_DATA:-/tmp/crmdb}" && pwd)"
SOCK="$DATA/mysqld.sock"
PIDF="$DATA/mysqld.pid"
LOG="$DATA/mysqld.err"

sql() {
  mariadb --no-defaults --protocol=socket --socket="$SOCK" -uroot --default-character-set=utf8mb4 \
    --init-command="SET sql_mode='ORACLE,NO_BACKSLASH_ESCAPES'" "$@"
}

alive() {
  mariadb-admin --no-defaults --protocol=socket --socket="$SOCK" -uroot --connect-timeout=2 ping >/dev/null 2>&1
}

if ! alive; then
  if [ -f "$PIDF" ] && kill -0 "$(cat "$PIDF")" 2>/dev/null; then
    echo "crmdb: mariadbd pid $(cat "$PIDF") holds $DATA but does not answer" >&2
    exit 1
  fi
  rm -f "$PIDF" "$SOCK"
  if [ ! -d "$DATA/mysql" ]; then
    mariadb-install-db --no-defaults --user=root --datadir="$DATA" \
      --auth-root-authentication-method=normal --skip-test-db >"$DATA/install.log" 2>&1 \
      || { cat "$DATA/install.log" >&2; echo "crmdb: mariadb-install-db failed" >&2; exit 1; }
  fi
  setsid mariadbd --no-defaults --user=root --datadir="$DATA" \
    --socket="$SOCK" --pid-file="$PIDF" --log-error="$LOG" \
    --bind-address=127.0.0.1 --port="$PORT" --skip-name-resolve \
    --sql-mode=ORACLE,NO_BACKSLASH_ESCAPES --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    </dev/null >/dev/null 2>&1 &
  SPID=$!
  for _ in $(seq 1 120); do
    alive && break
    if ! kill -0 "$SPID" 2>/dev/null; then
      tail -n 20 "$LOG" >&2 || true
      echo "crmdb: mariadbd exited during start" >&2
      exit 1
    fi
    sleep 0.5
  done
  alive || { tail -n 20 "$LOG" >&2 || true; echo "crmdb: mariadbd did not answer" >&2; exit 1; }
fi

sql <<'SQL'
DROP DATABASE IF EXISTS bfcrm8;
DROP DATABASE IF EXISTS crm_web;
CREATE DATABASE bfcrm8 CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE DATABASE crm_web CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'crm'@'127.0.0.1' IDENTIFIED BY 'crm';
CREATE USER IF NOT EXISTS 'crm'@'localhost' IDENTIFIED BY 'crm';
ALTER USER 'crm'@'127.0.0.1' IDENTIFIED BY 'crm';
ALTER USER 'crm'@'localhost' IDENTIFIED BY 'crm';
GRANT ALL PRIVILEGES ON bfcrm8.* TO 'crm'@'127.0.0.1';
GRANT ALL PRIVILEGES ON crm_web.* TO 'crm'@'127.0.0.1';
GRANT ALL PRIVILEGES ON bfcrm8.* TO 'crm'@'localhost';
GRANT ALL PRIVILEGES ON crm_web.* TO 'crm'@'localhost';
SQL

sql --database=bfcrm8 <"$REPO/stubs/oracle_compat.sql"
sql --database=crm_web <"$REPO/stubs/oracle_compat.sql"
sql --database=bfcrm8 <"$REPO/db/BFCRM8.sql"

echo "crmdb: ready on 127.0.0.1:$PORT (user crm, password crm, databases bfcrm8 and crm_web, data $DATA)"
