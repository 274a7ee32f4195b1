#!/usr/bin/env bash
# Stops the web application that start.sh started (the processes named in RUN_DIR, ./run by default).
here=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-$here/run}
for name in nginx fastcgi; do
    if [ -f "$run/$name.pid" ]; then
        kill "$(cat "$run/$name.pid")" 2>/dev/null && echo "stopped $name"
        rm -f "$run/$name.pid"
    fi
done
