"""Cover and artist pictures of the catalog: http://img.catalog.example/covers/<slug>.jpg
and /artists/<slug>.jpg, optionally with a size segment before the file name as the
image services use it ('64s/', '300x300/', '100x100bb/').  Answers a PNG of that size
(300x300 without one), one colour per picture; unknown pictures get 404."""
import re
import struct
import zlib
from urllib.parse import urlsplit, urlunsplit

from common import CATALOG, binary, not_found, route

HOST = 'img.catalog.example'


def sized(url, size):
    """The catalog picture URL with a size segment, e.g. sized(cover, '64s')."""
    parts = urlsplit(url)
    folder, name = parts.path.rsplit('/', 1)
    return urlunsplit(parts._replace(path='%s/%s/%s' % (folder, size, name)))


def png(width, height, rgb):
    row = b'\x00' + bytes(rgb) * width
    chunk = lambda kind, data: (struct.pack('>I', len(data)) + kind + data
                                + struct.pack('>I', zlib.crc32(kind + data) & 0xFFFFFFFF))
    return (b'\x89PNG\r\n\x1a\n'
            + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(row * height))
            + chunk(b'IEND', b''))


def _picture_urls():
    for artist in CATALOG['artists']:
        yield artist['picture']
        for album in artist['albums']:
            yield album['cover']


@route(HOST, '/*')
def picture(req):
    m = re.fullmatch(r'(/\w+)(?:/(\d+)(?:s|x(\d+)(?:bb)?))?(/[\w.-]+)', req.path)
    if not m or 'http://%s%s%s' % (HOST, m[1], m[4]) not in set(_picture_urls()):
        return not_found()
    width = min(int(m[2] or 300), 1200)
    height = min(int(m[3] or width), 1200)
    shade = zlib.crc32(m[4].encode())
    return binary(png(width, height, (shade & 0xFF, shade >> 8 & 0xFF, shade >> 16 & 0xFF)), 'image/png')
