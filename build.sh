#!/usr/bin/env bash
# Builds the Windows API stand-ins and every project; with "test" it also runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
if [ "${1:-}" = test ]; then
  # Tests keep their per-user data (identity, preferences) out of the real profile.
  export XDG_DATA_HOME="$(mktemp -d)"
  dotnet test SyriVan.sln
else dotnet build SyriVan.sln; fi
