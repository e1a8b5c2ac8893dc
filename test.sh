#!/usr/bin/env bash
# Installs what is missing (Mono and ffmpeg, the npm package of the stand-ins), builds both parts,
# the example host and the tests into plugins/, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v ffmpeg >/dev/null; then
  apt-get update && apt-get install -y mono-complete ffmpeg
fi
npm ci
dotnet build tests/Tests.csproj
dotnet build example/Example.csproj
# Mono 6.8 can abort while it shuts down after the run; the results file, written before that, says
# whether every test passed.
rm -f plugins/TestResults.xml
MONO_IOMAP=all timeout 1200 mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  plugins/Tests.dll -noshadow -noappdomain -xml plugins/TestResults.xml || true
grep -q '<assembly .* failed="0" .* errors="0">' plugins/TestResults.xml
