#!/usr/bin/env bash
# Development aid: assembles the 6502 sources here with 64tass and prints each part as the hex
# string the C# classes in ../ hold (Zx0Cores, RleCores, Decompressor, DecompressorBackward).
set -eu
cd "$(dirname "$0")"
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
hex() { 64tass -q -a --nostart -o "$tmp/out.bin" "$@" && od -An -v -tx1 "$tmp/out.bin" | tr -d ' \n' | tr a-f A-F; echo; }
echo "zx0 forward:  $(hex zx0_decomp.asm)"
echo "zx0 backward: $(hex zx0_decomp_bwd.asm)"
echo "rle forward:  $(hex rle_decomp.asm)"
for i in 0 1 2 3 4 5; do echo "init $i: $(hex -D INIT=$i sfx_init.asm)"; done
