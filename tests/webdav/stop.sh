#!/bin/bash
# Stops the WebDAV test server that start.sh started in DIR:  stop.sh DIR
set -u
pidfile="$1/run/httpd.pid"
[ -f "$pidfile" ] || exit 0
pid="$(cat "$pidfile")"
kill -TERM "$pid" 2>/dev/null
for _ in $(seq 1 50); do
    kill -0 "$pid" 2>/dev/null || exit 0
    sleep 0.1
done
echo "WebDAV server $pid did not stop" >&2
exit 1
