#!/usr/bin/env bash
# Prepares this machine for the launcher's tests and tries: builds the MoveFileEx shim and maps it
# for Mono in ~/.mono/config, and builds the game client and VC++ installer stand-ins.
set -euo pipefail
aqui=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$aqui/bin" ~/.mono
gcc -shared -fPIC -O2 -o "$aqui/bin/libmovefile.so" "$aqui/movefile.c"
cat > ~/.mono/config <<EOT
<configuration>
  <dllmap dll="kernel32.dll">
    <dllentry dll="$aqui/bin/libmovefile.so" name="MoveFileEx" target="MoveFileEx"/>
  </dllmap>
</configuration>
EOT
for p in JuegoFalso VcRedistFalso; do dotnet build -nologo -v q "$aqui/$p" -o "$aqui/bin"; done
