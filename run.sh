#!/usr/bin/env bash
# ./run.sh start : installs what is missing, builds, starts MariaDB, fastcgi-mono-server4 and nginx on
#                  127.0.0.1 and serves http://127.0.0.1:8080/ until Ctrl-C, which stops all three.
# ./run.sh test  : the same start, then the tests (dotnet test under Mono); stops all three after.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
run=$top/.run
db_port=3307
fcgi_port=9000
http_port=8080
export MONO_IOMAP=all

install_missing() {
    local need=()
    command -v mono >/dev/null || need+=(mono-devel)
    command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
    command -v nginx >/dev/null || need+=(nginx-light)
    command -v mariadbd >/dev/null || need+=(mariadb-server)
    command -v curl >/dev/null || need+=(curl)
    if [ ${#need[@]} -gt 0 ]; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends "${need[@]}"
    fi
}

wait_for() {  # wait_for WHAT COMMAND...: up to two minutes
    for _ in $(seq 240); do
        if "${@:2}" >/dev/null 2>&1; then return 0; fi
        sleep 0.5
    done
    echo "$1 did not start; logs in $run" >&2
    return 1
}

start_db() {
    local fresh=
    if [ ! -d "$run/db/mysql" ]; then
        mkdir -p "$run/db"
        mariadb-install-db --no-defaults --datadir="$run/db" --user=root --auth-root-authentication-method=normal >"$run/db-install.log"
        fresh=1
    fi
    mariadbd --no-defaults --datadir="$run/db" --socket="$run/db.sock" --port=$db_port --bind-address=127.0.0.1 \
        --skip-name-resolve --user=root --pid-file="$run/db.pid" --log-error="$run/db.log" &
    wait_for MariaDB mariadb-admin --no-defaults --socket="$run/db.sock" -uroot ping
    if [ -n "$fresh" ]; then
        mariadb --no-defaults --socket="$run/db.sock" -uroot -e "CREATE DATABASE fileservice;
            CREATE USER 'fileservice'@'127.0.0.1' IDENTIFIED BY 'fileservice';
            GRANT ALL ON fileservice.* TO 'fileservice'@'127.0.0.1';"
        mariadb --no-defaults --socket="$run/db.sock" -uroot fileservice <"$top/schema.sql"
    fi
}

start_web() {
    fastcgi-mono-server4 /applications=/:"$top/web" /socket=tcp:127.0.0.1:$fcgi_port >"$run/fastcgi.log" 2>&1 &
    mkdir -p "$run/nginx"
    cat >"$run/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    client_max_body_size 200m;
    server {
        listen 127.0.0.1:$http_port;
        root $top/web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF
    nginx -p "$run/nginx" -c "$run/nginx.conf"
    wait_for "The web host" curl -sf "http://127.0.0.1:$http_port/Services/FileService/command.ashx"
}

stop_all() {
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    kill $(jobs -p) 2>/dev/null || true
    wait || true
}

start() {
    install_missing
    dotnet build "$top/src/VALRELIO.Services.FileService.csproj" -nologo -v q -o "$top/web/Bin"
    mkdir -p "$run"
    trap stop_all EXIT
    start_db
    start_web
    echo "File service at http://127.0.0.1:$http_port/Services/FileService/ (Ctrl-C stops it)"
}

case "${1:-}" in
    start) start; trap 'exit 0' INT TERM; while true; do sleep 3600 & wait $!; done ;;
    test) start; dotnet test "$top/tests/VALRELIO.Services.FileService.Tests.csproj" -nologo ;;
    *) echo "usage: $0 start|test" >&2; exit 2 ;;
esac
