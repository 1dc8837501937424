#!/usr/bin/env bash
# site.sh start|stop - the SharePoint host stand-in (stubs/SharePointHost) with NorteTor's pages,
# on Mono's FastCGI server behind nginx at http://127.0.0.1:$NORTETOR_PORT (8080).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
R="$ROOT/.run"; SITE="$R/site"; PORT="${NORTETOR_PORT:-8080}"
stop() {
  for p in nginx fastcgi; do
    [ -f "$R/$p.pid" ] && kill "$(cat "$R/$p.pid")" 2>/dev/null || true
    rm -f "$R/$p.pid"
  done
}
case "${1:-}" in
  start)
    stop
    rm -rf "$SITE" "$R/tmp"; mkdir -p "$SITE/_layouts/NorteTor" "$R/tmp/nginx"
    dotnet build "$ROOT/stubs/SharePointHost" -nologo -v q -o "$SITE/bin" >/dev/null
    cp -r "$ROOT/stubs/SharePointHost/site/." "$SITE/"
    cp "$ROOT"/NorteTor/Pages/*.aspx "$SITE/_layouts/NorteTor/"
    cat > "$R/nginx.conf" <<CONF
daemon off;
pid $R/nginx.pid.run;
error_log $R/nginx-error.log;
events {}
http {
  access_log $R/nginx-access.log;
  client_body_temp_path $R/tmp/nginx/body; fastcgi_temp_path $R/tmp/nginx/fastcgi; proxy_temp_path $R/tmp/nginx/proxy;
  uwsgi_temp_path $R/tmp/nginx/uwsgi; scgi_temp_path $R/tmp/nginx/scgi;
  server {
    listen 127.0.0.1:$PORT; server_name 127.0.0.1; root $SITE;
    location / {
      fastcgi_pass 127.0.0.1:9000; fastcgi_index Default.aspx; include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
    NORTETOR_SITE_URL="http://127.0.0.1:$PORT" TMPDIR="$R/tmp" setsid fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:9000 > "$R/site.log" 2>&1 &
    echo $! > "$R/fastcgi.pid"
    setsid nginx -c "$R/nginx.conf" > /dev/null 2>&1 &
    echo $! > "$R/nginx.pid"
    for _ in $(seq 60); do
      if (exec 3<>/dev/tcp/127.0.0.1/9000) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
        echo "site: http://127.0.0.1:$PORT/ (log: $R/site.log)"; exit 0
      fi
      sleep 1
    done
    echo "site: did not start; see $R/site.log" >&2; exit 1 ;;
  stop) stop ;;
  *) echo "usage: site.sh start|stop" >&2; exit 2 ;;
esac
