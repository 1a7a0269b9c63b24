"""Track sharing and the program's update check.

get_url.php makes a track's link from what it is sent: the id is a hash of the artist, track and
video id, so the same track always gets the same link. Update answers the latest version
published, UpdateLink the download page of that version."""
import hashlib
from urllib.parse import quote

from common import record, route, text

SHARED_TRACK_BASE = 'http://www.share-site.example/?id='
LATEST_VERSION = '1.1.0.0'


@route('share-site.example', '/share/get_url.php', www=True)
def get_url(req):
    record('share', dict(req.query))
    artist, track, video_id = (req.query.get(k, '') for k in ('artist_name', 'track_name', 'video_id'))
    if not (artist and track and video_id):
        return text('artist_name, track_name and video_id are needed', 400)
    return text(SHARED_TRACK_BASE + hashlib.sha1('|'.join((artist, track, video_id)).encode()).hexdigest()[:10])


@route('player-site.example', '/Update', www=True)
def update(req):
    record('update', {'call': 'Update'})
    return text(LATEST_VERSION)


@route('player-site.example', '/UpdateLink', www=True)
def update_link(req):
    record('update', {'call': 'UpdateLink'})
    return text('https://www.player-site.example/download/' + quote(LATEST_VERSION) + '/')
