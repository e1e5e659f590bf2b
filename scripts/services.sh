#!/usr/bin/env bash
# Local database servers on loopback, each in its own data folder (sourced by test.sh and start.sh).
#   pg_start / pg_stop         PostgreSQL 15 on 127.0.0.1:$PG_PORT, user postgres, no password
#   maria_start / maria_stop   MariaDB on 127.0.0.1:$MARIA_PORT, user root, no password
RUN_DIR=${STORMCMS_RUN:-/tmp/stormcms-run}
PG_PORT=${PG_PORT:-5544}
MARIA_PORT=${MARIA_PORT:-3344}
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)

pg_start() {
  mkdir -p "$RUN_DIR" && chmod 755 "$RUN_DIR"
  if [ ! -s "$RUN_DIR/pg/PG_VERSION" ]; then
    install -d -o postgres -g postgres "$RUN_DIR/pg"
    su postgres -s /bin/sh -c "$PG_BIN/initdb -D '$RUN_DIR/pg' -A trust -E UTF8 --locale=C.UTF-8" >/dev/null
  fi
  su postgres -s /bin/sh -c "$PG_BIN/pg_ctl -D '$RUN_DIR/pg' status" >/dev/null 2>&1 && return 0
  su postgres -s /bin/sh -c "$PG_BIN/pg_ctl -D '$RUN_DIR/pg' -l '$RUN_DIR/pg/server.log' -w \
    -o \"-c listen_addresses=127.0.0.1 -p $PG_PORT -k '$RUN_DIR/pg'\" start" >/dev/null
}
pg_stop() {
  su postgres -s /bin/sh -c "$PG_BIN/pg_ctl -D '$RUN_DIR/pg' -m fast stop" >/dev/null 2>&1 || true
}
# pg_sql DB SQL...: runs SQL as postgres on database DB
pg_sql() {
  local db=$1; shift
  PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PG_PORT" -U postgres -d "$db" "$@"
}
pg_createdb() {
  pg_sql postgres -tAc "select 1 from pg_database where datname='$1'" | grep -q 1 || pg_sql postgres -c "create database $1"
}

maria_start() {
  mkdir -p "$RUN_DIR"
  if [ ! -d "$RUN_DIR/maria/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$RUN_DIR/maria" --user=root --auth-root-authentication-method=normal >/dev/null
  fi
  mariadb-admin --no-defaults -h 127.0.0.1 -P "$MARIA_PORT" -u root ping >/dev/null 2>&1 && return 0
  (mariadbd --no-defaults --datadir="$RUN_DIR/maria" --user=root --bind-address=127.0.0.1 --port="$MARIA_PORT" \
    --socket="$RUN_DIR/maria.sock" --pid-file="$RUN_DIR/maria.pid" --log-error="$RUN_DIR/maria.log" >/dev/null 2>&1 &)
  for _ in $(seq 60); do
    mariadb-admin --no-defaults -h 127.0.0.1 -P "$MARIA_PORT" -u root ping >/dev/null 2>&1 && return 0
    sleep 0.5
  done
  echo "MariaDB did not start; see $RUN_DIR/maria.log" >&2; return 1
}
maria_stop() {
  mariadb-admin --no-defaults -h 127.0.0.1 -P "$MARIA_PORT" -u root shutdown >/dev/null 2>&1 || true
}
maria_sql() {
  mariadb --no-defaults -h 127.0.0.1 -P "$MARIA_PORT" -u root "$@"
}
