#!/usr/bin/env bash
# Stand-in model: compiles tank.c with this machine's C compiler and packs OUT_DIR/Tank.fmu with
# modelDescription.xml and binaries/win64/Tank.dll, the place the FMU archive reads the library
# from. That file holds this machine's shared library (ELF on Linux), not a Windows DLL.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(mkdir -p "$1" && cd "$1" && pwd)"
stage="$out/tank-fmu"
rm -rf "$stage" && mkdir -p "$stage/binaries/win64"
cp "$here/modelDescription.xml" "$stage/"
${CC:-cc} -shared -fPIC -O2 -o "$stage/binaries/win64/Tank.dll" "$here/tank.c"
rm -f "$out/Tank.fmu"
(cd "$stage" && python3 -m zipfile -c "$out/Tank.fmu" modelDescription.xml binaries)
