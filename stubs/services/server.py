#!/usr/bin/env python3
"""The local stand-in for the web services and the time server the program calls.

- HTTP proxy on 127.0.0.1:$STUB_PROXY_PORT (default 3128).  Plain http requests come
  with an absolute URI; https comes as CONNECT and is answered with TLS using a
  per-host certificate signed by a local CA kept in $STUB_STATE_DIR.  Direct requests
  (path-only request line + Host header) work too.
- Requests are dispatched by (host, path) to handlers registered with
  common.route(); every handlers_*.py next to this file is imported at start.
- NTP responder on UDP 127.0.0.1:$STUB_NTP_PORT (default 123).
"""
import glob
import importlib
import os
import re
import socket
import ssl
import struct
import subprocess
import sys
import threading
import time
import traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

sys.dont_write_bytecode = True   # keep the repo free of __pycache__
import common  # noqa: E402

PROXY_PORT = int(os.environ.get('STUB_PROXY_PORT', '3128'))
NTP_PORT = int(os.environ.get('STUB_NTP_PORT', '123'))
STATE = common.STATE_DIR
CA_KEY, CA_CRT = os.path.join(STATE, 'ca.key'), common.CA_CRT
LEAF_KEY = os.path.join(STATE, 'leaf.key')
CERT_DIR = os.path.join(STATE, 'certs')


def log(msg):
    sys.stderr.write(time.strftime('%H:%M:%S ') + msg + '\n')
    sys.stderr.flush()


# ---- certificates ---------------------------------------------------------

def openssl(*args):
    subprocess.run(['openssl', *args], check=True, capture_output=True)


def ensure_ca():
    """Create the CA (and one key shared by all host certificates) on first start."""
    os.makedirs(CERT_DIR, exist_ok=True)
    if not (os.path.exists(CA_KEY) and os.path.exists(CA_CRT)):
        for f in os.listdir(CERT_DIR):
            os.remove(os.path.join(CERT_DIR, f))
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-sha256', '-days', '3650',
                '-keyout', CA_KEY, '-out', CA_CRT, '-subj', '/CN=Valmebex Local Services CA',
                '-addext', 'basicConstraints=critical,CA:TRUE',
                '-addext', 'keyUsage=critical,keyCertSign,cRLSign')
    if not os.path.exists(LEAF_KEY):
        openssl('genrsa', '-out', LEAF_KEY, '2048')


_contexts = {}
_cert_lock = threading.Lock()


def context_for(host):
    """SSL server context with a certificate for host (cached in memory and on disk)."""
    with _cert_lock:
        if host in _contexts:
            return _contexts[host]
        crt = os.path.join(CERT_DIR, re.sub(r'[^A-Za-z0-9._-]', '_', host) + '.crt')
        if not os.path.exists(crt):
            san = ('IP:' if re.fullmatch(r'[\d.]+', host) else 'DNS:') + host
            openssl('req', '-x509', '-new', '-key', LEAF_KEY, '-CA', CA_CRT, '-CAkey', CA_KEY,
                    '-sha256', '-days', '825', '-subj', '/CN=' + host[:64], '-out', crt,
                    '-addext', 'subjectAltName=' + san,
                    '-addext', 'basicConstraints=critical,CA:FALSE',
                    '-addext', 'extendedKeyUsage=serverAuth')
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(crt, LEAF_KEY)
        _contexts[host] = ctx
        return ctx


# ---- HTTP -----------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    timeout = 120
    tunnel_host = None   # set inside a CONNECT tunnel
    tls = None

    def log_message(self, fmt, *args):   # only errors reach here; requests use log()
        log('%s %s' % (self.client_address[0], fmt % args))

    def log_request(self, code='-', size='-'):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(':', 1)[0].strip('[]').lower()
        self.send_response_only(200, 'Connection Established')
        self.end_headers()
        self.wfile.flush()
        log('CONNECT %s 200' % self.path)
        try:
            self.tls = context_for(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log('TLS handshake with client for %s failed: %s' % (host, e))
            self.close_connection = True
            return
        self.tunnel_host = host
        self.rfile = self.tls.makefile('rb')
        self.wfile = self.tls.makefile('wb')
        self.close_connection = False
        try:
            while not self.close_connection:
                self.handle_one_request()
        except (ssl.SSLError, OSError):
            pass
        self.close_connection = True

    def handle_expect_100(self):   # the tunnel's writer is buffered: push the 100 out
        super().handle_expect_100()
        self.wfile.flush()
        return True

    def finish(self):
        try:
            super().finish()
        finally:
            if self.tls:
                self.tls.close()

    def read_body(self):
        if 'chunked' in self.headers.get('Transfer-Encoding', '').lower():
            body = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
                if size == 0:
                    while self.rfile.readline().strip():   # trailers
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_any(self):
        url = urlsplit(self.path)
        if url.scheme and url.netloc:            # proxy form: absolute URI
            scheme, host, path = url.scheme, url.hostname or '', url.path or '/'
        else:
            scheme = 'https' if self.tunnel_host else 'http'
            host = (self.headers.get('Host') or self.tunnel_host or '').rsplit(':', 1)[0]
            path = url.path or '/'
        host = host.lower()
        req = common.Request(self.command, scheme, host, path, url.query, self.headers,
                             self.read_body())
        fn = common.find_handler(host, path)
        try:
            status, headers, body = fn(req) if fn else common.not_found(
                'no stub for %s%s' % (host, path))
        except Exception:
            log(traceback.format_exc())
            status, headers, body = common.text('stub handler error\n', 500)
        if isinstance(body, str):
            body = body.encode('utf-8')
        status, headers, body = apply_range(self.headers.get('Range'), status, dict(headers), body)
        log('%s %s://%s%s %d' % (self.command, scheme, host, path, status))
        self.send_response_only(status)
        self.send_header('Date', self.date_time_string())
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(body)))
        if self.close_connection:
            self.send_header('Connection', 'close')
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = do_OPTIONS = do_PATCH = do_any


def apply_range(range_header, status, headers, body):
    """Serve 'Range: bytes=a-b' / 'bytes=a-' / 'bytes=-n' on responses that allow it."""
    if status != 200 or not range_header or headers.get('Accept-Ranges') != 'bytes':
        return status, headers, body
    m = re.fullmatch(r'\s*bytes=(\d*)-(\d*)\s*', range_header)
    if not m or not (m[1] or m[2]):
        return status, headers, body
    size = len(body)
    if m[1]:
        start, end = int(m[1]), min(int(m[2]) if m[2] else size - 1, size - 1)
    else:
        start, end = max(size - int(m[2]), 0), size - 1
    if start >= size or start > end:
        headers['Content-Range'] = 'bytes */%d' % size
        return 416, headers, b''
    headers['Content-Range'] = 'bytes %d-%d/%d' % (start, end, size)
    return 206, headers, body[start:end + 1]


# ---- NTP ------------------------------------------------------------------

NTP_EPOCH = 2208988800   # seconds from 1900-01-01 to 1970-01-01


def ntp_time(t):
    return int((t + NTP_EPOCH) * 2 ** 32) & 0xFFFFFFFFFFFFFFFF


def ntp_reply(request, received):
    """Mode-4 answer to a mode-3 request, or None for anything else."""
    if len(request) < 48 or request[0] & 7 != 3:
        return None
    version = (request[0] >> 3) & 7
    return struct.pack('!BBBbII4sQ8sQQ',
                       (version << 3) | 4,          # LI=0, VN as asked, mode 4 (server)
                       2, request[2], -20,          # stratum 2, client's poll, precision
                       0x0100, 0x0100,              # root delay / dispersion (1/256 s)
                       bytes([127, 0, 0, 1]),       # reference id
                       ntp_time(received - 16),     # reference timestamp
                       request[40:48],              # originate = client's transmit
                       ntp_time(received), ntp_time(time.time()))


def serve_ntp():
    try:
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.bind(('127.0.0.1', NTP_PORT))
    except OSError as e:
        log('NTP: cannot bind UDP port %d: %s' % (NTP_PORT, e))
        return
    log('NTP responder on udp 127.0.0.1:%d' % NTP_PORT)
    while True:
        data, addr = sock.recvfrom(1024)
        reply = ntp_reply(data, time.time())
        if reply:
            sock.sendto(reply, addr)
            log('NTP %s:%d reply' % addr)


# ---- main -----------------------------------------------------------------

def main():
    ensure_ca()
    for f in sorted(glob.glob(os.path.join(common.HERE, 'handlers_*.py'))):
        importlib.import_module(os.path.basename(f)[:-3])
    threading.Thread(target=serve_ntp, daemon=True).start()
    server = ThreadingHTTPServer(('127.0.0.1', PROXY_PORT), Handler)
    server.daemon_threads = True
    log('proxy on http://127.0.0.1:%d, CA %s' % (PROXY_PORT, CA_CRT))
    server.serve_forever()


if __name__ == '__main__':
    main()
