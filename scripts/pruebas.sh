#!/usr/bin/env bash
# Instala lo que falte, compila, levanta una MariaDB privada en un puerto libre de loopback con el esquema,
# corre las pruebas con xunit bajo Mono y detiene lo que levantó. Sale con error si falla una prueba.
set -euo pipefail
source "$(dirname "$0")/comun.sh"

instalar mono-complete mariadb-server
compilar

carpeta=$(mktemp -d)
trap 'detener_bd "$carpeta/bd"; rm -rf "$carpeta"' EXIT
puerto=$(puerto_libre)
iniciar_bd "$carpeta/bd" "$puerto"

cd "$raiz/tests/Pruebas/bin/Release/net48"
sed -i "s/Port=[0-9]*/Port=$puerto/" Pruebas.dll.config
mono "$(paquetes)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Pruebas.dll
