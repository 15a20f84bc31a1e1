# Sourced by probar.sh and iniciar.sh from the repository's root: installs what a clean Debian machine lacks,
# builds everything and starts the stand-ins of stubs/ (stopped again when the calling script ends).
PAQUETES="mono-devel libmono-system-windows-forms4.0-cil libmono-system-data4.0-cil libmono-system-management4.0-cil
  libmono-system-net-http4.0-cil libmono-system-io-compression4.0-cil libmono-system-xml-linq4.0-cil libgdiplus
  xvfb xauth mariadb-server gcc python3"
PUERTO_SQL=1433
PUERTO_PORTAL=8089

preparar() {
  dpkg -s $PAQUETES >/dev/null 2>&1 || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PAQUETES >/dev/null; }
  dotnet build tests/ConexionBD.Tests -c Release -nologo -v q
  dotnet build stubs/SqlServer -c Release -nologo -v q
  mkdir -p stubs/bin && gcc -shared -fPIC -o stubs/bin/libuser32.so stubs/user32.c
}

# arrancar_servicios FICHERO.sql...: MariaDB (if not running) with those SQL files loaded, the SQL Server and portal stand-ins.
arrancar_servicios() {
  local datos=${MARIADB_DIR:-/tmp/conexionbd-mariadb}
  [ -S "$datos/mariadb.sock" ] && mariadb-admin --no-defaults --socket="$datos/mariadb.sock" -uroot ping >/dev/null 2>&1 || MARIADB_PROPIA=$datos
  stubs/mariadb.sh "$@" >/dev/null
  dotnet stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn.dll $PUERTO_SQL > /tmp/conexionbd-sqlserver.log 2>&1 &
  SERVICIOS="$!"
  python3 stubs/portal.py $PUERTO_PORTAL > /tmp/conexionbd-portal.log 2>&1 &
  SERVICIOS="$SERVICIOS $!"
  trap 'kill $SERVICIOS 2>/dev/null; [ -z "${MARIADB_PROPIA:-}" ] || kill $(cat "$MARIADB_PROPIA/mariadb.pid")' EXIT
  for puerto in $PUERTO_SQL $PUERTO_PORTAL; do
    for _ in $(seq 100); do (echo >/dev/tcp/127.0.0.1/$puerto) 2>/dev/null && break; sleep 0.2; done
  done
  export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
}

# apuntar_portal CARPETA: the appsettings.json in that build output posts to the portal stand-in.
apuntar_portal() {
  sed -i "s#\"UrlWebhook\": \".*\"#\"UrlWebhook\": \"http://127.0.0.1:$PUERTO_PORTAL/webhook/guest/get_sys_health\"#" "$1/appsettings.json"
}
