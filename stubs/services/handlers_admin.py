"""Admin API for tests (host stubs.local) and the static media host."""
import mimetypes
import os

from common import CA_CRT, HERE, binary, clear_events, events, json_response, not_found, route, text

MEDIA_DIR = os.path.realpath(os.path.join(HERE, 'media'))


@route('stubs.local', '/ping')
def ping(req):
    return text('pong')


@route('stubs.local', '/events')
def list_events(req):
    return json_response(events(req.query.get('source')))


@route('stubs.local', '/reset')
def reset(req):
    if req.method != 'POST':
        return text('use POST\n', 405)
    clear_events()
    return text('ok')


@route('stubs.local', '/ca')
def ca(req):
    with open(CA_CRT, 'rb') as f:
        return 200, {'Content-Type': 'application/x-pem-file'}, f.read()


@route('media.catalog.example', '/*')
def media(req):
    """Files under media/ by name, e.g. http://media.catalog.example/song.mp3 (Range ok)."""
    name = req.path.lstrip('/')
    full = os.path.realpath(os.path.join(MEDIA_DIR, name))
    if not name or not full.startswith(MEDIA_DIR + os.sep) or not os.path.isfile(full):
        return not_found()
    with open(full, 'rb') as f:
        return binary(f.read(), mimetypes.guess_type(full)[0] or 'application/octet-stream')
