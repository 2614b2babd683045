#!/usr/bin/env bash
# Starts the replication web service: Mono's FastCGI server with this folder as the ASP.NET site,
# behind nginx, both on 127.0.0.1, until Ctrl-C.
# Usage: Service/start.sh [WORK_DIR]  (after `dotnet build`; PORT, default 8080, is nginx's port)
# WORK_DIR (default ~/replication-service) gets a copy of registry/ the first time, the log file
# and nginx's files; the service and the replicator stand-in use its registry.
set -euo pipefail
site=$(cd "$(dirname "$0")" && pwd)
work=$(mkdir -p "${1:-$HOME/replication-service}" && cd "${1:-$HOME/replication-service}" && pwd)
port=${PORT:-8080}
fcgi_port=${FCGI_PORT:-9000}
[ -f "$site/bin/Service.dll" ] || { echo "Build first: dotnet build" >&2; exit 1; }
[ -d "$work/registry" ] || cp -r "$site/registry" "$work/registry"
export MONO_REGISTRY_PATH="$work/registry" MONO_IOMAP=all
cat > "$work/nginx.conf" <<EOF
daemon off;
pid $work/nginx.pid;
error_log $work/nginx-error.log;
events {}
http {
    access_log $work/nginx-access.log;
    client_body_temp_path $work/nginx-body;
    fastcgi_temp_path $work/nginx-fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi_port;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
EOF
cd "$work"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi_port &
trap 'kill $! 2>/dev/null' EXIT
echo "Service: http://127.0.0.1:$port/Service.asmx  registry: $MONO_REGISTRY_PATH"
nginx -c "$work/nginx.conf"
