#!/usr/bin/env bash
# Stand-in for IIS: builds the site and the stand-ins of stubs/, deploys the site to SITE_DIR as it is published
# (Global.asax, Views/, bin/ with the stand-ins' assemblies, and Web.config unless SITE_DIR has one: it keeps the
# saved settings), and serves it with Debian's fastcgi-mono-server4 behind nginx on loopback until it is stopped.
# The source folder itself is not served: its folder Config/ would shadow the route /Config.
# Usage: stubs/run.sh [PORT] [SITE_DIR]   (defaults: 8080 and site/)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
port=${1:-8080}
src="$root/src/ExAuthWS2"
site=${2:-$root/site}

for project in "$src" "$stubs/WindowsAuthentication" "$stubs/AccountManagement"; do
    dotnet build "$project" --nologo -v q >&2
done
mkdir -p "$site"
site=$(cd "$site" && pwd)
cp -r "$src/Global.asax" "$src/Views" "$src/bin" "$site/"
[ -e "$site/Web.config" ] || cp "$src/Web.config" "$site/"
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
# Mono's own file watchers are off: they restarted the application at random right after the start, and raced with
# the restart that the stand-in for Windows sign-in makes after a save.
EXAUTHWS2_DIRECTORY="$stubs/directory.tsv" MONO_MANAGED_WATCHER=disabled fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.socket" &
nginx -e stderr -p "$run" -c "$run/nginx.conf" &
echo "Serving $site at http://127.0.0.1:$port/" >&2
wait -n
