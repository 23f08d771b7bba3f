#!/usr/bin/env bash
# Serves src/Relay.aspx (build it first: dotnet build src/Relay.csproj) on 127.0.0.1:${PORT:-8080}:
# ASP.NET under Mono (fastcgi-mono-server4) on the next port, with nginx in front of it.
set -eu
port=${PORT:-8080}
app=$(cd "$(dirname "$0")/src" && pwd)
dir=$(mktemp -d)
cat >"$dir/nginx.conf" <<EOF
pid $dir/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    root $app;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
EOF
fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:$((port + 1)) & mono=$!
nginx -p "$dir" -c nginx.conf -g 'daemon off;' & web=$!
trap 'kill $web $mono 2>/dev/null; wait; rm -rf "$dir"' EXIT
trap 'exit 143' TERM INT
wait
