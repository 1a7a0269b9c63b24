"""iTunes Search API (itunes.apple.com/search): songs of the catalog whose names hold every
word of 'term', punctuation around a word such as a tag's '#' left out (attribute artistTerm,
albumTerm or songTerm narrows to that name), as flat result objects the way the store answers.
Every store country sees the whole catalog."""
import string
import zlib
from urllib.parse import quote_plus

from common import json_response, route
from handlers_images import sized
from handlers_lastfm import matches, tracks

FIELDS = {'artistTerm': lambda a, al, t: a['name'], 'albumTerm': lambda a, al, t: al['name'],
          'songTerm': lambda a, al, t: t['name']}


def ident(*names):
    return zlib.crc32('/'.join(names).encode()) % 10 ** 9


@route('itunes.apple.com', '/search')
def search(req):
    q = req.query
    field = FIELDS.get(q.get('attribute'), lambda a, al, t: ' '.join((a['name'], al['name'], t['name'])))
    country = q.get('country', 'US').upper()
    term = ' '.join(w.strip(string.punctuation) for w in q.get('term', '').split())
    results = []
    for a, al, t in tracks():
        if not matches(term, field(a, al, t)):
            continue
        slug = a['slug'] + '-' + t['name'].lower().replace(' ', '-').replace("'", '')
        results.append({
            'wrapperType': 'track', 'kind': 'song',
            'artistId': ident(a['name']), 'collectionId': ident(a['name'], al['name']),
            'trackId': ident(a['name'], al['name'], t['name']),
            'artistName': a['name'], 'collectionName': al['name'], 'trackName': t['name'],
            'collectionCensoredName': al['name'], 'trackCensoredName': t['name'],
            'artistViewUrl': 'https://music.apple.com/us/artist/' + a['slug'],
            'collectionViewUrl': 'https://music.apple.com/us/album/' + al['slug'],
            'trackViewUrl': 'https://music.apple.com/us/album/%s?i=%d' % (al['slug'], ident(a['name'], al['name'], t['name'])),
            'previewUrl': 'http://media.catalog.example/previews/%s.m4a' % quote_plus(slug),
            'artworkUrl30': sized(al['cover'], '30x30bb'), 'artworkUrl60': sized(al['cover'], '60x60bb'),
            'artworkUrl100': sized(al['cover'], '100x100bb'),
            'collectionPrice': 9.99, 'trackPrice': 1.29, 'releaseDate': '%d-01-01T08:00:00Z' % al['year'],
            'collectionExplicitness': 'notExplicit', 'trackExplicitness': 'notExplicit',
            'discCount': 1, 'discNumber': 1, 'trackCount': len(al['tracks']), 'trackNumber': t['number'],
            'trackTimeMillis': t['duration'] * 1000, 'country': country, 'currency': 'USD',
            'primaryGenreName': a['tags'][0].title(), 'isStreamable': True})
    limit = min(int(q.get('limit') or 50), 200)
    return json_response({'resultCount': len(results[:limit]), 'results': results[:limit]})
