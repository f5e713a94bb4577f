#!/usr/bin/env bash
# Builds the Windows API stand-ins and every project; with "test" it also runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# The stand-ins (kernel32 first: ole32 links it) are found by Mono on LD_LIBRARY_PATH. Mono's own config
# sends every kernel32.dll import to mono itself; the copy in out/ sends them to the stand-in.
w=stubs/win32/out; mkdir -p "$w"
for f in stubs/win32/kernel32.c stubs/win32/[!k]*.c; do
  n=$(basename "$f" .c); gcc -shared -fPIC -O2 -Wall -o "$w/lib$n.so" "$f" -L"$w" -Wl,-rpath,'$ORIGIN' $([ "$n" = ole32 ] && echo -lkernel32)
done
export LD_LIBRARY_PATH="$PWD/$w${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
[ -f /etc/mono/config ] && sed 's|</configuration>|<dllmap dll="i:kernel32.dll" target="libkernel32.so"/></configuration>|' /etc/mono/config > "$w/mono.config" && export MONO_CONFIG="$PWD/$w/mono.config"
if [ "${1:-}" = test ]; then
  # Tests keep their per-user data (identity, preferences) out of the real profile.
  export XDG_DATA_HOME="$(mktemp -d)"
  dotnet test SyriVan.sln
else dotnet build SyriVan.sln; fi
