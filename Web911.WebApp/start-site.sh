#!/usr/bin/env bash
# Starts the Web911 site on http://127.0.0.1:PORT/: fastcgi-mono-server4 with the site on
# 127.0.0.1:PORT+1 and nginx (nginx.conf beside this script) in front of it.
# Usage: start-site.sh [PORT] [SITE FOLDER]       (defaults: 8911 and src/ beside this script)
# Its nginx.conf copy, pid files, temp files and logs (fastcgi.log holds the site's log) go to
# $WEB911_RUN, by default /tmp/web911-PORT. It runs until Ctrl-C, or until
#   kill $(cat /tmp/web911-PORT/site.pid)
# and stops both servers then.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-8911}
SITE=$(cd "${2:-$HERE/src}" && pwd)
FASTCGI_PORT=$((PORT + 1))
RUN=${WEB911_RUN:-/tmp/web911-$PORT}

mkdir -p "$RUN/temp" "$RUN/logs"
sed -e "s|@PORT@|$PORT|g" -e "s|@FASTCGI_PORT@|$FASTCGI_PORT|g" -e "s|@RUN@|$RUN|g" -e "s|@SITE@|$SITE|g" \
    "$HERE/nginx.conf" > "$RUN/nginx.conf"
export MONO_EVENTLOG_TYPE=${MONO_EVENTLOG_TYPE:-local:$RUN/eventlog}

fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/logs/fastcgi.log" 2>&1 < /dev/null &
FASTCGI=$!
nginx -c "$RUN/nginx.conf" < /dev/null &
NGINX=$!
echo $$ > "$RUN/site.pid"

stop() {
    kill $NGINX $FASTCGI 2>/dev/null || true
    wait
    rm -f "$RUN/site.pid"
    exit 0
}
trap stop INT TERM
echo "Web911 site on http://127.0.0.1:$PORT/ (logs in $RUN/logs; stop with Ctrl-C or kill $$)"
wait -n || true
stop
