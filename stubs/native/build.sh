#!/usr/bin/env bash
# Builds each device stand-in in stubs/native/<Name>/ into stubs/native/lib/lib<Name>.so.
# <Name> is the library name of the code's DllImport without ".dll" (case as written there):
# Mono resolves DllImport("<Name>.dll") to lib<Name>.so on LD_LIBRARY_PATH.
set -eu
cd "$(dirname "$0")"
mkdir -p lib
for dir in */; do
  name=${dir%/}
  [ "$name" = lib ] && continue
  ls "$dir"*.c >/dev/null 2>&1 || continue
  gcc -shared -fPIC -O1 -o "lib/lib$name.so" "$dir"*.c -ldl
done
