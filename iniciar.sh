#!/usr/bin/env bash
# Installs and builds what is missing, starts MariaDB with the sample database and the stand-ins, then the program under Mono.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/entorno.sh
preparar
arrancar_servicios stubs/muestra.sql
salida=src/bin/Release/net48
apuntar_portal $salida
if [ -n "${DISPLAY:-}" ]; then mono $salida/ConexionBD.exe; else xvfb-run -a -s "-screen 0 1280x1024x24" mono $salida/ConexionBD.exe; fi
