"""Last.fm API (ws.audioscrobbler.com/2.0/, format=json): artist.search, track.search,
album.getinfo and tag.gettopartists, answered from the catalog in Last.fm's JSON shapes.
Searches match when every word of the query is in the name (tracks: name and artist)."""
import uuid
from urllib.parse import quote_plus

from common import CATALOG, json_response, route
from handlers_images import sized

IMAGE_SIZES = (('small', '34s'), ('medium', '64s'), ('large', '174s'),
               ('extralarge', '300x300'), ('mega', '300x300'))


def images(url, with_default=False):
    result = [{'#text': sized(url, path), 'size': size} for size, path in IMAGE_SIZES]
    return result + ([{'#text': sized(url, '300x300'), 'size': ''}] if with_default else [])


def mbid(*names):
    return str(uuid.uuid5(uuid.NAMESPACE_URL, '/'.join(names)))


def page_url(*names):
    return 'https://www.last.fm/music/' + '/'.join(quote_plus(n) for n in names)


def matches(query, text):
    words = query.lower().split()
    return bool(words) and all(w in text.lower() for w in words)


def error(code, message, status=400):
    return json_response({'error': code, 'message': message}, status)


def tracks():
    for artist in CATALOG['artists']:
        for album in artist['albums']:
            for track in album['tracks']:
                yield artist, album, track


def artist_json(artist):
    return {'name': artist['name'], 'listeners': str(artist['listeners']), 'mbid': mbid(artist['name']),
            'url': page_url(artist['name']), 'streamable': '0', 'image': images(artist['picture'])}


def search(q, kind, items):
    term = q.get(kind, '')
    limit, page = int(q.get('limit') or 30), int(q.get('page') or 1)
    start = (page - 1) * limit
    return json_response({'results': {
        'opensearch:Query': {'#text': '', 'role': 'request', 'searchTerms': term, 'startPage': str(page)},
        'opensearch:totalResults': str(len(items)), 'opensearch:startIndex': str(start),
        'opensearch:itemsPerPage': str(limit),
        kind + 'matches': {kind: items[start:start + limit]}, '@attr': {'for': term}}})


def artist_search(q):
    return search(q, 'artist', [artist_json(a) for a in CATALOG['artists'] if matches(q.get('artist', ''), a['name'])])


def track_search(q):
    # Words no catalog track or artist name holds are passed over, as the service's fuzzy search does.
    names = [t['name'] + ' ' + a['name'] for a, al, t in tracks()]
    term = ' '.join(w for w in q.get('track', '').split() if any(w.lower() in n.lower() for n in names))
    found = [{'name': t['name'], 'artist': a['name'], 'url': page_url(a['name'], '_', t['name']),
              'streamable': 'FIXME', 'listeners': str(a['listeners'] // (t['number'] + 1)),
              'image': images(al['cover']), 'mbid': ''}
             for a, al, t in tracks()
             if matches(term, t['name'] + ' ' + a['name'])
             and (not q.get('artist') or matches(q['artist'], a['name']))]
    return search(q, 'track', found)


def album_getinfo(q):
    for artist in CATALOG['artists']:
        for album in artist['albums']:
            if artist['name'].lower() == q.get('artist', '').lower() and album['name'].lower() == q.get('album', '').lower():
                return json_response({'album': {
                    'name': album['name'], 'artist': artist['name'], 'mbid': mbid(artist['name'], album['name']),
                    'url': page_url(artist['name'], album['name']), 'image': images(album['cover'], True),
                    'listeners': str(artist['listeners']), 'playcount': str(artist['listeners'] * 7),
                    'tags': {'tag': [{'name': t, 'url': 'https://www.last.fm/tag/' + quote_plus(t)} for t in artist['tags']]},
                    'tracks': {'track': [{
                        'streamable': {'fulltrack': '0', '#text': '0'}, 'duration': t['duration'],
                        'url': page_url(artist['name'], '_', t['name']), 'name': t['name'],
                        '@attr': {'rank': t['number']},
                        'artist': {'url': page_url(artist['name']), 'name': artist['name'], 'mbid': mbid(artist['name'])}}
                        for t in album['tracks']]}}})
    return error(6, 'Album not found', 404)


def tag_gettopartists(q):
    tag = q.get('tag', '').lower()
    found = sorted((a for a in CATALOG['artists'] if tag in a['tags']), key=lambda a: -a['listeners'])
    limit, page = int(q.get('limit') or 50), int(q.get('page') or 1)
    start = (page - 1) * limit
    return json_response({'topartists': {
        'artist': [{**artist_json(a), '@attr': {'rank': str(start + i + 1)}} for i, a in enumerate(found[start:start + limit])],
        '@attr': {'tag': tag, 'page': str(page), 'perPage': str(limit),
                  'totalPages': str(max(1, -(-len(found) // limit))), 'total': str(len(found))}}})


METHODS = {'artist.search': artist_search, 'track.search': track_search,
           'album.getinfo': album_getinfo, 'tag.gettopartists': tag_gettopartists}


@route('ws.audioscrobbler.com', '/2.0/')
def api(req):
    q = req.params()
    if not q.get('api_key'):
        return error(10, 'Invalid API key - You must be granted a valid key by last.fm', 403)
    method = METHODS.get(q.get('method', '').lower())
    if not method:
        return error(3, 'Invalid Method - No method with that name in this package')
    return method(q)
