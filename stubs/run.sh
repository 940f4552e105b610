#!/usr/bin/env bash
# Stand-in for IIS: builds the site and the stand-ins of stubs/, puts the stand-ins' assemblies into the site's bin/,
# and serves the site with Debian's fastcgi-mono-server4 behind nginx on loopback until it is stopped.
# Usage: stubs/run.sh [PORT] [SITE_DIR]   (defaults: 8080 and src/ExAuthWS2)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
port=${1:-8080}
site=$(cd "${2:-$root/src/ExAuthWS2}" && pwd)

for project in "$root/src/ExAuthWS2" "$stubs/WindowsAuthentication" "$stubs/AccountManagement"; do
    dotnet build "$project" --nologo -v q >&2
done
cp "$stubs/WindowsAuthentication/bin/WindowsAuthentication.dll" \
   "$stubs/AccountManagement/bin/System.DirectoryServices.AccountManagement.dll" "$site/bin/"

run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 143' INT TERM
cat > "$run/nginx.conf" <<CONF
daemon off;
master_process off;
pid $run/nginx.pid;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass unix:$run/fastcgi.socket;
        }
    }
}
CONF
EXAUTHWS2_DIRECTORY="$stubs/directory.tsv" fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.socket" &
nginx -e stderr -p "$run" -c "$run/nginx.conf" &
echo "Serving $site at http://127.0.0.1:$port/" >&2
wait -n
