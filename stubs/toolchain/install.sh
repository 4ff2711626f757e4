#!/bin/sh
# Puts the toolchain stand-in where the drivers look: BIN/tool/*.exe, BIN/../include, BIN/../lib.
set -e
here=$(cd "$(dirname "$0")" && pwd)
bin=$1
root=$(cd "$bin/.." && pwd)
mkdir -p "$bin/tool" "$root/include" "$root/lib/ldscripts"
for f in "$here"/*.exe; do cp "$f" "$bin/tool/"; chmod +x "$bin/tool/$(basename "$f")"; done
cp "$here"/include/*.h "$root/include/"
cp "$here/lib/ldscripts/matisse.x" "$root/lib/ldscripts/"
tmp=$(mktemp -d)
llvm-mc-14 -triple=avr -mcpu=avr5 -filetype=obj "$here/src/crt0.s" -o "$tmp/crt0.o"
clang-14 --target=avr -mmcu=avr5 -ffreestanding -fno-builtin -nostdinc -isystem "$here/include" -O2 -c "$here/src/libc.c" -o "$tmp/libc.o"
rm -f "$root/lib/crt0.a" "$root/lib/crt0_with_mul.a" "$root/lib/libc.a"
avr-ar rcs "$root/lib/crt0.a" "$tmp/crt0.o"
avr-ar rcs "$root/lib/crt0_with_mul.a" "$tmp/crt0.o"
avr-ar rcs "$root/lib/libc.a" "$tmp/libc.o"
rm -rf "$tmp"
