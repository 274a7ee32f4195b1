#!/usr/bin/env bash
# Starts the web application on 127.0.0.1: fastcgi-mono-server4 serves the site (site/: pages, web.config,
# bin/ with the assemblies and the stand-in vault's vaultdata.json), nginx passes the requests to it.
# Installs nothing (README: apt-get install -y mono-complete nginx-light mono-fastcgi-server4).
# PORT (8088) and FASTCGI_PORT (9099) choose the ports, RUN_DIR (./run) the folder for the registry,
# logs and process ids; PRESHARED_KEY, when set, makes the site require that pre-shared key.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
site=$here/site
run=${RUN_DIR:-$here/run}
port=${PORT:-8088}
fastcgi_port=${FASTCGI_PORT:-9099}

[ -f "$site/bin/GARTANO.dll" ] || dotnet build "$here/WebApplication.csproj"
RUN_DIR=$run "$here/stop.sh" >/dev/null 2>&1 || true
rm -rf "$run/registry" "$run/tmp"
mkdir -p "$run"/{tmp,registry,eventlog,body,fastcgi,proxy,uwsgi,scgi}

# The registry values that the pages read (Mono keeps LocalMachine in files under MONO_REGISTRY_PATH).
seed() { # KEY NAME:TYPE:VALUE... (printf %b: \0 in a VALUE separates the strings of a list)
    local dir="$run/registry/LocalMachine/$(printf '%s' "$1" | tr 'A-Z\\' 'a-z/')"; shift
    mkdir -p "$dir"
    { echo "<values>"; for v in "$@"; do
        IFS=: read -r name type value <<<"$v"; printf '<value name="%s" type="%s">%b</value>\n' "$name" "$type" "$value"
      done; echo "</values>"; } > "$dir/values.xml"
}
version=$(sed -n 's/.*key="MFVersion" value="\([^"]*\)".*/\1/p' "$site/web.config")
gartano="SOFTWARE\\Motive\\CyviRel\\$version\\Server\\GARTANO"
# EncryptionKey (the key of remember-me cookies and authentication tokens) is kept in RUN_DIR, so they outlive a restart.
[ -s "$run/encryption-key" ] || head -c 32 /dev/urandom | base64 > "$run/encryption-key"
seed 'SOFTWARE\CyviRel\Web' 'Server:string:localhost' 'AutoLogin:int:0' "EncryptionKey:string:$(cat "$run/encryption-key")"
# VaultDNSConfig: "HOST=VAULT" entries separated by \0 (the sample vault holds the SCIM configuration).
sample='{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}'
seed 'SOFTWARE\CyviRel\Web\Settings' 'Language:string:auto' 'WindowsSSO:string:Disabled' "VaultDNSConfig:string:127.0.0.1=$sample\0localhost=$sample"
seed "$gartano\\Sites\\1" 'Language:string:auto'
if [ -n "${PRESHARED_KEY:-}" ]; then
    seed "$gartano" 'PresharedKeyRequired:int:1' "PresharedKey1:string:$PRESHARED_KEY"
else
    seed "$gartano" 'PresharedKeyRequired:int:0'
fi

cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
error_log $run/error.log;
pid $run/nginx.pid;
events { worker_connections 64; }
http {
  access_log $run/access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    include /etc/nginx/fastcgi_params;
    fastcgi_param PATH_INFO "";
    fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    fastcgi_param INSTANCE_ID 1;
    location / {
      fastcgi_index Default.aspx;
      fastcgi_pass 127.0.0.1:$fastcgi_port;
    }
    # No index page after a REST path's trailing slash (/REST/vault/settings/ is a path, not a folder).
    location /REST/ {
      fastcgi_pass 127.0.0.1:$fastcgi_port;
    }
  }
}
CONF

cd "$run"
TMPDIR="$run/tmp" MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog" CYVIRELAPI_DATA="$site/bin/vaultdata.json" \
    setsid fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi_port > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
setsid nginx -e "$run/error.log" -p "$run" -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 < /dev/null &

# The first request starts the application and compiles the page: wait for the login page.
status() {
    exec 3<>"/dev/tcp/127.0.0.1/$port" || return
    printf 'GET /login.aspx HTTP/1.0\r\nHost: 127.0.0.1\r\nX-PresharedKey: %s\r\n\r\n' "${PRESHARED_KEY:-}" >&3
    head -n 1 <&3 | cut -d ' ' -f 2
    exec 3>&-
}
for i in $(seq 1 120); do
    if [ "$(status 2>/dev/null)" = 200 ]; then
        echo "CyviRel Web: http://127.0.0.1:$port/login.aspx"
        exit 0
    fi
    sleep 1
done
echo "The site did not answer; see $run/fastcgi.log and $run/error.log" >&2
exit 1
