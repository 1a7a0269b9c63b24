"""Shared pieces for the stub handlers: the route registry, the request object,
response helpers, the recorded-events store and the catalog (loaded once)."""
import json
import os
import threading
from urllib.parse import parse_qsl

HERE = os.path.dirname(os.path.abspath(__file__))
STATE_DIR = os.environ.get('STUB_STATE_DIR', '/tmp/valmebex-services')
CA_CRT = os.path.join(STATE_DIR, 'ca.crt')

with open(os.path.join(HERE, 'catalog.json'), encoding='utf-8') as f:
    CATALOG = json.load(f)

# ---- routing --------------------------------------------------------------

_exact = {}     # (host, path) -> handler
_prefix = []    # (host, path prefix, handler)


def _bare(host):
    return host[4:] if host.startswith('www.') else host


def route(host, path, www=False):
    """Register a handler for host+path.  A path ending in '*' matches by prefix.
    www=True: the route answers both for 'x.com' and 'www.x.com'."""
    host = host.lower()
    hosts = {_bare(host), 'www.' + _bare(host)} if www else {host}

    def register(fn):
        for h in hosts:
            if path.endswith('*'):
                _prefix.append((h, path[:-1], fn))
                _prefix.sort(key=lambda r: -len(r[1]))
            else:
                _exact[(h, path)] = fn
        return fn
    return register


def find_handler(host, path):
    fn = _exact.get((host, path))
    if fn:
        return fn
    for h, p, fn in _prefix:
        if h == host and path.startswith(p):
            return fn
    return None


# ---- request / responses --------------------------------------------------

class Request:
    """method, scheme ('http'/'https'), host (lower case, no port), path (no query),
    query (dict, URL-decoded, first value wins), query_list (all pairs in order),
    headers (case-insensitive mapping), body (bytes)."""

    def __init__(self, method, scheme, host, path, raw_query, headers, body):
        self.method, self.scheme, self.host, self.path = method, scheme, host, path
        self.raw_query, self.headers, self.body = raw_query, headers, body
        self.query_list = parse_qsl(raw_query, keep_blank_values=True)
        self.query = {}
        for k, v in self.query_list:
            self.query.setdefault(k, v)

    def form(self):
        """Fields of an application/x-www-form-urlencoded body as a dict."""
        if 'x-www-form-urlencoded' not in self.headers.get('Content-Type', ''):
            return {}
        return dict(parse_qsl(self.body.decode('utf-8', 'replace'), keep_blank_values=True))

    def params(self):
        """Query fields overlaid by form-body fields."""
        return {**self.query, **self.form()}


def text(body, status=200, ctype='text/plain; charset=utf-8'):
    return status, {'Content-Type': ctype}, body.encode('utf-8')


def json_response(obj, status=200):
    return status, {'Content-Type': 'application/json; charset=utf-8'}, \
        json.dumps(obj, ensure_ascii=False).encode('utf-8')


def binary(data, ctype='application/octet-stream', status=200):
    """Binary body; the server answers Range requests on it (206 + Content-Range)."""
    return status, {'Content-Type': ctype, 'Accept-Ranges': 'bytes'}, data


def not_found(msg='not found'):
    return text(msg + '\n', 404)


# ---- recorded events ------------------------------------------------------

_events = []
_events_lock = threading.Lock()


def record(source, fields):
    with _events_lock:
        _events.append({**fields, 'source': source})


def events(source=None):
    with _events_lock:
        return [e for e in _events if source in (None, '', e['source'])]


def clear_events():
    with _events_lock:
        _events.clear()
