#!/usr/bin/env bash
# Starts (or with "stop", stops) the asset server stand-in on example/assets and the example site
# (fastcgi-mono-server4 behind nginx), on the loopback addresses that example/Web.config names.
set -euo pipefail
example="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$example")"
run="$example/App_Data/run"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$example/Web.config"; }

stop() {
  for pidfile in "$run"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
}
if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop

dotnet build "$example" -v q -nologo
dotnet build "$root/stubs/CymeVexServer" -v q -nologo
mkdir -p "$run/tmp"

tenant=$(setting CymeVex:TenantUrl)
site=$(setting Example:SiteUrl)
site_port=$(echo "$site" | sed 's|.*:\([0-9]*\)/*$|\1|')
fastcgi_port=$((site_port + 1000))

mono "$root/stubs/CymeVexServer/bin/Debug/net48/CymeVexServer.exe" "${tenant##*:}" "$example/assets" \
  "$(setting CymeVex:ClientId)" "$(setting CymeVex:ClientSecret)" \
  "$(setting CymeVex:ServerApi:ClientId)" "$(setting CymeVex:ServerApi:ClientSecret)" > "$run/assetserver.log" 2>&1 &
echo $! > "$run/assetserver.pid"

(cd "$example" && MONO_IOMAP=all exec fastcgi-mono-server4 --applications=/:"$example" --socket=tcp:127.0.0.1:$fastcgi_port > "$run/fastcgi.log" 2>&1) &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<CONF
$( [ "$(id -u)" = 0 ] && echo "user root;" )
worker_processes 1;
daemon off;
pid $run/nginx-master.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/tmp/body;
  fastcgi_temp_path $run/tmp/fastcgi;
  proxy_temp_path $run/tmp/proxy;
  uwsgi_temp_path $run/tmp/uwsgi;
  scgi_temp_path $run/tmp/scgi;
  server {
    listen 127.0.0.1:$site_port;
    root $example;
    location ~* ^/EPiServer/CymeVex\.PlugIns\.Episerver/[0-9.]+/ClientResources/(.*)\$ {
      alias $root/src/ClientResources/\$1;
    }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fastcgi_port;
    }
  }
}
CONF
nginx -c "$run/nginx.conf" -p "$run" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"

# The first request starts the application; wait until it answers.
for _ in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w "%{http_code}" "${site}admin/job" || true)
  if [ "$code" = 401 ]; then echo "site on $site, asset server on $tenant"; exit 0; fi
  sleep 1
done
echo "the site did not start; see $run" >&2
exit 1
