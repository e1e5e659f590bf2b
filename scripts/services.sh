#!/usr/bin/env bash
# Local database servers on loopback, each in its own data folder (sourced by test.sh and start.sh).
#   pg_start / pg_stop         PostgreSQL 15 on 127.0.0.1:$PG_PORT, user postgres, no password
#   maria_start / maria_stop   MariaDB on 127.0.0.1:$MARIA_PORT, user root, no password
#   site_start / site_stop     the site behind nginx (test.sh: $SITE_PORT, start.sh: 8080)
#   servers_start / servers_stop  the stand-ins of the outside servers (stubs/servers) for a site port
# STORMCMS_RUN (the data folder), PG_PORT, MARIA_PORT and SITE_PORT may be set to run a second copy.
RUN_DIR=${STORMCMS_RUN:-/tmp/stormcms-run}
PG_PORT=${PG_PORT:-5544}
MARIA_PORT=${MARIA_PORT:-3344}
SITE_PORT=${SITE_PORT:-8090}
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)

# install_missing: installs from Debian's packages what the tests and the site need and this machine lacks
install_missing() {
  local need=()
  command -v mono >/dev/null || need+=(mono-complete)
  [ -n "$PG_BIN" ] || need+=(postgresql)
  command -v mariadbd >/dev/null || need+=(mariadb-server)
  ls /usr/lib/*-linux-gnu/libsqlite3.so.0 >/dev/null 2>&1 || need+=(libsqlite3-0)
  command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || need+=(nginx-light)
  ls /usr/lib/libgdiplus.so* /usr/lib/*-linux-gnu/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
  [ -d /usr/share/fonts/truetype/dejavu ] || need+=(fonts-dejavu-core)
  command -v curl >/dev/null || need+=(curl)
  command -v openssl >/dev/null || need+=(openssl)
  [ -f /usr/share/javascript/jquery/jquery.min.js ] || need+=(libjs-jquery)
  if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${need[@]}" >/dev/null
    PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
  fi
}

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

# site_start SITE_DIR PORT: fastcgi-mono-server4 with the site behind nginx on 127.0.0.1:PORT
site_start() {
  local site=$1 port=$2 fcgi=$(( $2 + 1000 )) conf="$RUN_DIR/nginx-$2"
  mkdir -p "$conf"
  cat > "$conf/nginx.conf" <<NGINX
daemon on;
pid $conf/nginx.pid;
error_log $conf/error.log;
events { worker_connections 256; }
http {
  access_log off;
  client_max_body_size 100m;
  client_body_temp_path $conf/body;
  fastcgi_temp_path $conf/fastcgi;
  proxy_temp_path $conf/proxy;
  uwsgi_temp_path $conf/uwsgi;
  scgi_temp_path $conf/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 300;
    }
  }
}
NGINX
  (cd "$site" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi \
     > "$conf/fastcgi.log" 2>&1) &
  echo $! > "$conf/fastcgi.pid"
  nginx -c "$conf/nginx.conf"
}
site_stop() {
  local conf="$RUN_DIR/nginx-$1"
  [ -f "$conf/nginx.pid" ] && kill "$(cat "$conf/nginx.pid")" 2>/dev/null
  [ -f "$conf/fastcgi.pid" ] && kill "$(cat "$conf/fastcgi.pid")" 2>/dev/null
  rm -f "$conf/nginx.pid" "$conf/fastcgi.pid"
  return 0
}
# site_wait PORT: waits until the site answers (the first request compiles and starts it)
site_wait() {
  for _ in $(seq 120); do
    case $(curl -s -o /dev/null -w '%{http_code}' -m 120 "http://127.0.0.1:$1/") in 000|502|503|504) ;; *) return 0 ;; esac
    sleep 1
  done
  echo "The site on port $1 did not answer; see $RUN_DIR/nginx-$1/fastcgi.log" >&2; return 1
}

# The stand-in servers for the site on port P (stubs/servers), each on its own port of 127.0.0.1 from
# servers_port P = 20000 + 20 * (P - 8000) on (8080: 21600): SMTP, Elrotec, sms-sluzba, hosting90,
# weather, GP webpay, PayU, Heureka, AWStats, campaign page, WebProjects, scheduler, RSS feed. What they receive
# is kept in $RUN_DIR/servers-P (mail/*.eml, sms/, webpay/ ...), the GP webpay test keys in
# $RUN_DIR/servers-P/keys (scripts/stub-keys.sh).
# servers_start P / servers_stop P
servers_port() {
  echo $(( 20000 + 20 * ($1 - 8000) ))
}
servers_start() {
  local dir="$RUN_DIR/servers-$1" first=$(servers_port "$1")
  mkdir -p "$dir"
  bash scripts/stub-keys.sh "$dir/keys"
  (exec mono stubs/servers/bin/Debug/net48/StubServers.exe "$dir" "$first" > "$dir/servers.log" 2>&1) &
  echo $! > "$dir/servers.pid"
  for _ in $(seq 60); do
    curl -s -o /dev/null "http://127.0.0.1:$(( first + 11 ))/" && return 0
    sleep 0.5
  done
  echo "The stand-in servers did not start; see $dir/servers.log" >&2; return 1
}
servers_stop() {
  local pid="$RUN_DIR/servers-$1/servers.pid"
  [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null
  rm -f "$pid"
  return 0
}
# servers_for P < FILE: web.config or db/seed.sql (written for the site on 8080 and the default
# $RUN_DIR) with the stand-ins' ports and key paths of the site on port P
servers_for() {
  local first=$(servers_port "$1") k args=()
  for k in $(seq 0 19); do args+=(-e "s#\([:\"]\)$(( 21600 + k ))\([/\"]\)#\1$(( first + k ))\2#g"); done
  sed "${args[@]}" -e "s#/tmp/stormcms-run/servers-8080/#$RUN_DIR/servers-$1/#g"
}
