#!/bin/bash
# Builds the guard and its tests, then runs the tests under Xvfb: the README's one command.
set -euo pipefail
cd "$(dirname "$0")/.."
cert-sync --user stubs/localhost.pem >/dev/null
dotnet build tests/SYVAVEL_Guard.Tests.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/bin/Debug/net48/SYVAVEL_Guard.Tests.dll "$@"
