"""Invitation service: a personal link per inviter, and the acceptance check.

This stand-in never sees a friend accept, so check.php answers that the invitation is not
accepted, as a billing stand-in answers unpaid."""
from urllib.parse import quote

from common import record, route, text

BASE = 'http://www.music-app.example/invite'


@route('music-app.example', '/invite/generate.php', www=True)
def generate(req):
    inviter = req.query.get('inviter_id', '')
    record('invite', {'call': 'generate', **req.query})
    if not inviter:
        return text('inviter_id is missing', 400)
    return text(BASE + '/?ref=' + quote(inviter, safe=''))


@route('music-app.example', '/invite/check.php', www=True)
def check(req):
    record('invite', {'call': 'check', **req.query})
    if not req.query.get('inviter_id'):
        return text('inviter_id is missing', 400)
    return text('false')
