#!/bin/bash
# Starts a private Apache httpd WebDAV server for the tests (Debian: apt-get install -y apache2)
# and prints its address, http://127.0.0.1:PORT/dav/ (user "test", password "secret").
#   start.sh [DIR [PORT]]   DIR: temp folder for run/ and data/ (default: a new mktemp -d);
#                           PORT: default $WEBDAV_PORT or a free port.
# Stop it with: stop.sh DIR   (or kill "$(cat DIR/run/httpd.pid)")
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${1:-$(mktemp -d)}"
port="${2:-${WEBDAV_PORT:-}}"
if [ -z "$port" ]; then
    port="$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
fi
mkdir -p "$dir/run/lock" "$dir/data"
htpasswd -cbB "$dir/run/htpasswd" test secret 2>/dev/null
export WEBDAV_PORT="$port" WEBDAV_RUN="$(cd "$dir/run" && pwd)" WEBDAV_DATA="$(cd "$dir/data" && pwd)"
if [ "$(id -u)" = 0 ]; then
    # As root, apache hands requests to an unprivileged account that must own the DAV folders.
    export WEBDAV_USER=www-data WEBDAV_GROUP=www-data
    chown -R www-data:www-data "$dir/data" "$dir/run/lock"
    chmod 755 "$dir" "$dir/run"; chmod 644 "$dir/run/htpasswd"
else
    export WEBDAV_USER="#$(id -u)" WEBDAV_GROUP="#$(id -g)"
fi
apache2 -f "$here/httpd.conf" -k start
for _ in $(seq 1 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "http://127.0.0.1:$port/dav/"
        exit 0
    fi
    sleep 0.1
done
echo "WebDAV server did not answer on port $port, see $dir/run/error.log" >&2
exit 1
