#!/usr/bin/env bash
# Starts StormCMS on http://127.0.0.1:8080/: installs what is missing, builds, starts PostgreSQL
# (creating and seeding the database "stormcms" when it is new), the stand-ins of the outside servers
# (ports 21600 to 21612), then fastcgi-mono-server4 behind nginx. Ctrl-C stops all it started.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh
install_missing
dotnet build StormCMS.sln -nologo -v q

trap 'site_stop 8080; servers_stop 8080; pg_stop' EXIT
pg_start
if ! pg_sql postgres -tAc "select 1 from pg_database where datname='stormcms'" | grep -q 1; then
  pg_sql postgres -c "CREATE DATABASE stormcms"
  pg_sql stormcms -f 002_StormCMS/db/schema.sql
  servers_for 8080 < 002_StormCMS/db/seed.sql | pg_sql stormcms -f -
fi
servers_start 8080
site_start "$PWD/002_StormCMS/site" 8080
site_wait 8080
echo "StormCMS runs on http://127.0.0.1:8080/ (administration: /DSystem.aspx, user admin, password admin). Ctrl-C stops it."
while true; do sleep 3600 & wait $!; done
