#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; the last line reads "N passed, N failed".
# On a new machine it first installs what it needs from Debian's packages.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v mono >/dev/null || need+=(mono-complete)
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build StormCMS.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

export MONO_IOMAP=all
set +e
mono "$runner" tests/StormCMS.Tests/bin/Debug/net48/StormCMS.Tests.dll -noshadow -nologo | tee /tmp/stormcms-xunit.log
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/stormcms-xunit.log | tail -n 1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, ${skipped} skipped"
exit "$rc"
