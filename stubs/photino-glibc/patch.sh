#!/bin/sh
# Stand-in step for a Photino.Native build against Debian 12's glibc 2.36 / GCC 12: where the built
# Photino.Native.so does not load (ldd: GLIBC_2.38 / GLIBCXX_3.4.31 not found), build
# photino-glibc.c beside it and make the .so take its three missing calls from there.
# Usage: patch.sh <build output folder>. Where the .so loads, nothing changes.
set -e
src=$(cd "$(dirname "$0")" && pwd)/photino-glibc.c
for so in "$1"/runtimes/linux-*/native/Photino.Native.so "$1"/Photino.Native.so; do
  [ -f "$so" ] || continue
  # A foreign-arch .so is no dynamic executable to ldd here, so it is left as is too.
  ldd "$so" 2>&1 | grep -v weak | grep -q "version .* not found" || continue
  dir=$(dirname "$so")
  gcc -shared -fPIC -O2 -o "$dir/libphotino-glibc.so" "$src"
  # Two patchelf runs: 0.14 mangles the names when --add-rpath and --add-needed share one.
  patchelf --add-rpath '$ORIGIN' "$so"
  patchelf --clear-symbol-version __isoc23_strtoll --clear-symbol-version __isoc23_strtoull \
    --clear-symbol-version _ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm \
    --add-needed libphotino-glibc.so "$so"
  # patchelf 0.14 cannot flag a version need weak; the loader then lets it be missing.
  python3 - "$so" <<'PY'
import struct, sys
f = open(sys.argv[1], 'r+b'); b = f.read()
shoff, = struct.unpack_from('<Q', b, 0x28); shentsize, shnum = struct.unpack_from('<HH', b, 0x3a)
sh = [struct.unpack_from('<IIQQQQIIQQ', b, shoff + i * shentsize) for i in range(shnum)]
vr = next(s for s in sh if s[1] == 0x6ffffffe)  # SHT_GNU_verneed
strs = sh[vr[6]][4]
def name(o): return b[strs + o:b.index(b'\0', strs + o)]
vn = vr[4]
while True:
    cnt, aux, nxt = struct.unpack_from('<2xHxxxxII', b, vn)
    a = vn + aux
    for _ in range(cnt):
        flags, nm, an = struct.unpack_from('<4xH2xII', b, a)
        if name(nm) in (b'GLIBC_2.38', b'GLIBCXX_3.4.31'):
            f.seek(a + 4); f.write(struct.pack('<H', flags | 2))  # VER_FLG_WEAK
        a += an
    if not nxt: break
    vn += nxt
PY
  echo "patched $so"
done
