#!/usr/bin/env bash
# Builds CALMENO.UI and the example's BLL, copies the DLLs to site/bin and serves the site with
# fastcgi-mono-server4 behind nginx on 127.0.0.1:$CALMENO_WEB_PORT (default 8080; FastCGI on the port after it).
# Stop with Ctrl-C.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${CALMENO_WEB_PORT:-8080}"
fcgi_port="${CALMENO_FCGI_PORT:-$((port + 1))}"
run="${CALMENO_RUN_DIR:-/tmp/calmeno-web-$port}"

dotnet build "$here/BLL/BLL.csproj" -c Release -o "$run/build" >/dev/null
mkdir -p "$here/site/bin" "$run/logs"
cp "$run/build/"*.dll "$here/site/bin/"

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $run/nginx.pid;
error_log $run/logs/error.log;
events { worker_connections 64; }
http {
  access_log $run/logs/access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $here/site;
    index Default.aspx;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fcgi_port;
    }
  }
}
CONF

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$here/site" /socket=tcp:127.0.0.1:"$fcgi_port" \
  /logfile="$run/logs/fastcgi.log" /loglevels=Standard &
fcgi=$!
trap 'kill $fcgi 2>/dev/null' EXIT
echo "CALMENO.UI example: http://127.0.0.1:$port/Default.aspx"
nginx -c "$run/nginx.conf" -p "$run"
