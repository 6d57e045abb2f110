#!/usr/bin/env bash
# Arranca el servicio WSEntradaAlmacen: instala lo que falte, compila, levanta la MariaDB privada (el esquema se carga
# la primera vez y los datos quedan en la carpeta de ejecución), fastcgi-mono-server4 con el sitio y nginx delante,
# en los puertos de loopback de ajustes.conf. Ctrl+C detiene todo lo que levantó.
set -euo pipefail
source "$(dirname "$0")/comun.sh"
source "$raiz/ajustes.conf"

instalar mono-complete mariadb-server mono-fastcgi-server4 nginx-light curl
compilar

ejecucion=$(cd "$raiz" && mkdir -p "$CARPETA_EJECUCION" && cd "$CARPETA_EJECUCION" && pwd)
sitio=$ejecucion/sitio
rm -rf "$sitio" && mkdir -p "$sitio/bin" "$ejecucion/nginx"
cp "$raiz/WSEntradaAlmacen/sitio/WSEntradaAlmacen.svc" "$sitio/"
sed "s/Port=[0-9]*/Port=$PUERTO_BD/" "$raiz/WSEntradaAlmacen/sitio/Web.config" >"$sitio/Web.config"
cp "$raiz"/WSEntradaAlmacen/bin/Release/net48/*.dll "$sitio/bin/"

cat >"$ejecucion/nginx/nginx.conf" <<NGINX
worker_processes 1;
pid $ejecucion/nginx/nginx.pid;
error_log $ejecucion/nginx/error.log;
events { worker_connections 64; }
http {
    access_log $ejecucion/nginx/acceso.log;
    client_body_temp_path $ejecucion/nginx/temporal;
    server {
        listen 127.0.0.1:$PUERTO_WEB;
        location / {
            root $sitio;
            fastcgi_pass 127.0.0.1:$PUERTO_FASTCGI;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
NGINX

detener() {
    kill "$fastcgi" "$nginx" 2>/dev/null || true
    detener_bd "$ejecucion/bd"
}
trap detener EXIT
trap 'exit 0' INT TERM

iniciar_bd "$ejecucion/bd" "$PUERTO_BD"
cd "$ejecucion"
fastcgi-mono-server4 --applications=/:"$sitio" --socket=tcp:127.0.0.1:"$PUERTO_FASTCGI" >"$ejecucion/fastcgi.log" 2>&1 &
fastcgi=$!
nginx -c "$ejecucion/nginx/nginx.conf" -g 'daemon off;' &
nginx=$!

# La dirección se escribe cuando el sitio contesta (fastcgi-mono-server4 tarda unos segundos en levantar el servicio)
direccion=http://127.0.0.1:$PUERTO_WEB/WSEntradaAlmacen.svc
until [ "$(curl -s -o /dev/null -w '%{http_code}' "$direccion")" = 200 ]; do
    kill -0 "$fastcgi" "$nginx" 2>/dev/null || { echo "El sitio no arrancó: $ejecucion/fastcgi.log" >&2; exit 1; }
    sleep 1
done
echo "WSEntradaAlmacen en $direccion (base de datos en 127.0.0.1:$PUERTO_BD); Ctrl+C lo detiene."
wait
