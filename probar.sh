#!/usr/bin/env bash
# Installs what a clean machine lacks, builds everything, starts the stand-ins and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/entorno.sh
preparar
arrancar_servicios stubs/muestra.sql tests/ConexionBD.Tests/datos.sql
salida=tests/ConexionBD.Tests/bin/Release/net48
apuntar_portal $salida
pruebas=$(mktemp -d)
export TMPDIR=$pruebas XDG_CONFIG_HOME=$pruebas/config EXPLORER_LOG=$pruebas/explorer.log
xvfb-run -a -s "-screen 0 1280x1024x24" mono $salida/xunit.console.exe $salida/ConexionBD.Tests.dll -noappdomain
