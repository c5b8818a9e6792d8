#!/usr/bin/env bash
# The README's start command: prepares what is missing (Mono, Xvfb, the stand-ins), publishes the
# sample game, starts the stand-in download web and game server, points the launcher's canal.ini
# at them and starts WelneLor.exe under Mono (under Xvfb without a display). Extra arguments go
# to the launcher (--auto, --canal lab, --clave usuario:clave…). CANAL=lab and CLAVE=usuario:clave
# try the lab channel; SITIO sets the site folder (default /tmp/welnelor-sitio).
set -euo pipefail
aqui=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update && apt-get install -y mono-complete xvfb xauth libgdiplus
fi
"$aqui/preparar.sh"
dotnet build -nologo -v q "$aqui/../src" -o "$aqui/bin/lanzador"
canal=${CANAL:-beta}
sitio=${SITIO:-/tmp/welnelor-sitio}
python3 "$aqui/web.py" publicar "$aqui/muestra/muestra.json" "$sitio" --canal "$canal"
salida=$(mktemp)
python3 -u "$aqui/web.py" servir "$sitio" ${CLAVE:+--clave "$CLAVE"} > "$salida" &
web=$!
trap 'kill $web 2>/dev/null' EXIT
until grep -q juego "$salida"; do sleep 0.2; done
read -r _ puertoWeb _ puertoJuego < "$salida"
echo "Web de descargas: http://127.0.0.1:$puertoWeb/ (sitio $sitio) · servidor del juego: 127.0.0.1:$puertoJuego"
datos=${XDG_DATA_HOME:-$HOME/.local/share}/WelneLor
mkdir -p "$datos"
printf 'canal=%s\norigen=http://127.0.0.1:%s/\nservidor=127.0.0.1:%s\n' "$canal" "$puertoWeb" "$puertoJuego" > "$datos/canal.ini"
export PATH="$aqui:$PATH" MONO_IOMAP=all aqui
# Tras una autoactualización sigue el launcher reiniciado (--reinicio): los sustitutos esperan.
lanzar() {
  mono "$aqui/bin/lanzador/WelneLor.exe" "$@"
  while pgrep -f -- "WelneLor.exe --reinicio" >/dev/null; do sleep 1; done
}
export -f lanzar
if [ -n "${DISPLAY:-}" ]; then
  lanzar "$@"
else
  xvfb-run -a -s "-screen 0 1280x900x24" bash -c 'lanzar "$@"' _ "$@"
fi
