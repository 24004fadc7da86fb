#!/bin/bash
# Serves an ASP.NET site with Debian's mono-fastcgi-server4 behind nginx on 127.0.0.1, until stopped.
# Usage: bash serve.sh SITE_DIR [PORT]   (the FastCGI server takes PORT+1)
site=$(cd "$1" && pwd) || exit 1
port=${2:-8080}
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
$( [ "$(id -u)" = 0 ] && echo "user root;" )
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
	access_log off;
	client_body_temp_path $run;
	fastcgi_temp_path $run;
	server {
		listen 127.0.0.1:$port;
		root $site;
		index Default.aspx;
		location / {
			fastcgi_pass 127.0.0.1:$((port + 1));
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
		}
	}
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -c "$run/nginx.conf" &
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' TERM INT
echo "Open http://127.0.0.1:$port/"
wait
