#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; the last line reads "N passed, N failed".
# On a new machine it first installs what it needs from Debian's packages. It starts PostgreSQL and
# MariaDB on loopback for the tests, the stand-in servers and the site (scripts/services.sh) and stops
# them at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh

install_missing

dotnet build StormCMS.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

trap 'site_stop $SITE_PORT; servers_stop $SITE_PORT; pg_stop; maria_stop' EXIT
pg_start
pg_createdb stormtest
pg_sql postgres -c "DROP DATABASE IF EXISTS stormsystest" -c "CREATE DATABASE stormsystest"
pg_sql stormsystest -f 002_StormCMS/db/schema.sql
maria_start
maria_sql -e "CREATE DATABASE IF NOT EXISTS stormtest"

# The site on its own copy and database, made anew: http://127.0.0.1:$SITE_PORT/
pg_sql postgres -c "DROP DATABASE IF EXISTS stormsitetest" -c "CREATE DATABASE stormsitetest"
pg_sql stormsitetest -f 002_StormCMS/db/schema.sql
servers_for "$SITE_PORT" < 002_StormCMS/db/seed.sql | pg_sql stormsitetest -f -
site="$RUN_DIR/site-test"
rm -rf "$site" && cp -r 002_StormCMS/site "$site"
# the shared admin and js files beside it, served by the site's virtual path provider (profile/)
rm -rf "$RUN_DIR/profile" && cp -r 002_StormCMS/profile "$RUN_DIR/profile"
servers_for "$SITE_PORT" < 002_StormCMS/site/web.config > "$site/web.config"
sed -i "s/Port=5544;Username=postgres;Database=stormcms\"/Port=$PG_PORT;Username=postgres;Database=stormsitetest\"/" "$site/web.config"
# The stand-ins of the outside servers, with nothing kept from an earlier run
rm -rf "$RUN_DIR/servers-$SITE_PORT"
servers_start "$SITE_PORT"
site_start "$site" "$SITE_PORT"
site_wait "$SITE_PORT"
export STORMCMS_TEST_SITE=http://127.0.0.1:$SITE_PORT
export STORMCMS_TEST_PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=stormtest"
export STORMCMS_TEST_SERVERS="$RUN_DIR/servers-$SITE_PORT"
export STORMCMS_TEST_SERVERS_PORT=$(servers_port "$SITE_PORT")
export STORMCMS_TEST_MARIA="Server=127.0.0.1;Port=$MARIA_PORT;Uid=root;Database=stormtest"

export MONO_IOMAP=all
set +e
mono "$runner" tests/StormCMS.Tests/bin/Debug/net48/StormCMS.Tests.dll -noshadow -nologo | tee "$RUN_DIR/xunit.log"
rc=${PIPESTATUS[0]}
set -e
# what the site's host reported of a request that failed in it, or of its own stop
grep -A4 -E "ERROR PROCESSING REQUEST|Failed to process connection|Unhandled Exception|Native Crash" "$RUN_DIR/nginx-$SITE_PORT/fastcgi.log" | tail -n 20 || true
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$RUN_DIR/xunit.log" | tail -n 1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, ${skipped} skipped"
exit "$rc"
