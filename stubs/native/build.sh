#!/bin/sh
# Builds each folder's C sources into BIN/lib<folder>.so: the native libraries that the code's
# DllImports load under Mono. Run by every project's build, one at a time (flock). Each library
# carries its file name as soname, so that an assembly loaded from elsewhere (MtProxy's plug-ins
# run from a temporary copy) is given the library that the process has already loaded, as the
# Windows loader does by module name.
set -e
here=$(cd "$(dirname "$0")" && pwd)
bin=$1
mkdir -p "$bin"
for d in "$here"/*/; do
  n=$(basename "$d")
  ls "$d"*.c >/dev/null 2>&1 || continue
  out="$bin/lib$n.so"
  if [ ! -e "$out" ] || [ "$here/build.sh" -nt "$out" ] || [ -n "$(find "$d" -newer "$out" -name '*.[ch]')" ]; then
    gcc -shared -fPIC -O2 -Wall -Wl,-soname,"lib$n.so" -o "$out" "$d"*.c
  fi
done
