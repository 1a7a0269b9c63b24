"""Google/YouTube query suggestions (suggestqueries.google.com/complete/search, hjson=t):
'artist - track' lines of the catalog that start with the typed text (case, spacing and
hyphens aside), in the ["query", [["suggestion", 0, []], ...], {...}] shape."""
from common import json_response, route
from handlers_lastfm import tracks


@route('suggestqueries.google.com', '/complete/search')
def suggest(req):
    query = req.query.get('q', '')
    plain = lambda s: ' '.join(s.lower().replace('-', ' ').split())
    lines = ['%s - %s' % (a['name'].lower(), t['name'].lower()) for a, al, t in tracks()]
    found = [line for line in lines if plain(query) and plain(line).startswith(plain(query))][:10]
    return json_response([query, [[line, 0, []] for line in found], {'k': 1, 'q': ''}])
