# Funciones comunes de los scripts: instalación de lo que falte, compilación y la MariaDB privada.
raiz=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

# Instala con apt-get los paquetes de Debian que falten
instalar() {
    local faltan=()
    for paquete in "$@"; do
        dpkg -s "$paquete" >/dev/null 2>&1 || faltan+=("$paquete")
    done
    if [ ${#faltan[@]} -gt 0 ]; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${faltan[@]}"
    fi
}

# Restaura los paquetes NuGet y compila la solución
compilar() {
    dotnet build "$raiz/Almacen.slnx" -c Release -nologo -v q
}

# La carpeta global de paquetes NuGet
paquetes() {
    dotnet nuget locals global-packages --list | sed 's/^global-packages: *//'
}

# Un puerto libre de loopback
puerto_libre() {
    local puerto
    while :; do
        puerto=$((20000 + RANDOM % 40000))
        (echo >"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null || { echo "$puerto"; return; }
    done
}

# Levanta una MariaDB privada con sus datos en la carpeta $1, en el puerto $2 de loopback;
# la primera vez crea la base puntodeventa y carga el esquema
iniciar_bd() {
    local carpeta=$1 puerto=$2 nueva=0
    if [ ! -d "$carpeta/datos" ]; then
        mkdir -p "$carpeta"
        mariadb-install-db --user=root --datadir="$carpeta/datos" --auth-root-authentication-method=normal \
            --lower-case-table-names=1 >"$carpeta/instalacion.log" 2>&1
        nueva=1
    fi
    mariadbd --user=root --datadir="$carpeta/datos" --socket="$carpeta/mariadb.sock" --port="$puerto" \
        --bind-address=127.0.0.1 --lower-case-table-names=1 --skip-log-bin --sql-mode=NO_ENGINE_SUBSTITUTION \
        --pid-file="$carpeta/mariadb.pid" >"$carpeta/mariadb.log" 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --socket="$carpeta/mariadb.sock" -uroot ping >/dev/null 2>&1 && break
        sleep 0.5
    done
    if [ $nueva = 1 ]; then
        mariadb --socket="$carpeta/mariadb.sock" -uroot -e "CREATE DATABASE puntodeventa CHARACTER SET utf8mb4;"
        mariadb --socket="$carpeta/mariadb.sock" -uroot puntodeventa <"$raiz/basedatos/esquema.sql"
    fi
}

detener_bd() {
    mariadb-admin --socket="$1/mariadb.sock" -uroot shutdown >/dev/null 2>&1 ||
        kill "$(cat "$1/mariadb.pid" 2>/dev/null)" 2>/dev/null || true
}
