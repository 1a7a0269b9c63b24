#!/bin/sh
# Start the local web-service stand-in (server.py) in the background unless one
# already answers; make Mono trust its CA; fail unless its NTP responder answers
# (else the clock would go on to public time servers); print the CA certificate path last.
DIR=$(cd "$(dirname "$0")" && pwd)
STATE=${STUB_STATE_DIR:-/tmp/valmebex-services}
PORT=${STUB_PROXY_PORT:-3128}
NTP_PORT=${STUB_NTP_PORT:-123}
CA=$STATE/ca.crt

ping() {
    [ "$(curl -s -m 2 --noproxy '' -x "http://127.0.0.1:$PORT" http://stubs.local/ping)" = pong ]
}

ntp() {
    python3 - "$NTP_PORT" >/dev/null 2>&1 <<'EOF' && return
import socket, sys
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.settimeout(2)
sock.sendto(b'\x1b' + bytes(47), ('127.0.0.1', int(sys.argv[1])))
sock.recvfrom(1024)
EOF
    echo "the NTP responder does not answer on udp 127.0.0.1:$NTP_PORT (binding port 123 needs root); see $STATE/server.log" >&2
    exit 1
}

if ping; then
    ntp
    echo "$CA"
    exit 0
fi

mkdir -p "$STATE"
STUB_STATE_DIR=$STATE STUB_PROXY_PORT=$PORT \
    nohup python3 "$DIR/server.py" >>"$STATE/server.log" 2>&1 </dev/null &
i=0
until ping; do
    i=$((i + 1))
    if [ $i -ge 30 ]; then
        echo "stub server did not start; see $STATE/server.log" >&2
        exit 1
    fi
    sleep 0.5
done

if command -v cert-sync >/dev/null 2>&1; then
    cert-sync --quiet --user "$CA" >/dev/null 2>&1 || cert-sync --user "$CA" >/dev/null 2>&1
fi
ntp
echo "$CA"
