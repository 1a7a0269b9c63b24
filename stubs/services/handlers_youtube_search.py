"""YouTube search and the catalog's sound.

- www.youtube.com/results?search_query=: the results page in the site's older markup (`#results`,
  a link, the length, then the title link), most viewed first; gdata.youtube.com/feeds/api/videos?q=:
  the same hits as the retired GData feed.  A video is found when its title holds every word of
  the query but one at most.
- Each catalog track has a song of its own, a tune made from its names: its videos' streams carry
  it (song_video; handlers_youtube serves it) and media.catalog.example/previews/<slug>.m4a is its
  30 s iTunes preview from 0:30.  ffmpeg makes them on first use; they are kept in the state dir.
- buy_markup: the `click-to-buy` block of the watch page of a video whose track is in the store."""
import html
import math
import os
import re
import struct
import subprocess
import threading
import zlib
from urllib.parse import quote_plus, unquote_plus

from common import CATALOG, STATE_DIR, binary, not_found, route, text

RATE, NOTES_PER_SECOND = 11025, 4
_NOTE = RATE // NOTES_PER_SECOND
NOTES = [struct.pack('<%dh' % _NOTE, *(int(12000 * math.sin(2 * math.pi * 220 * 2 ** (k / 12) * i / RATE) * (1 - 0.6 * i / _NOTE))
                                       for i in range(_NOTE))) for k in range(24)]
PREVIEW_START, PREVIEW_LENGTH = 30, 30
CACHE = os.path.join(STATE_DIR, 'media')
_lock = threading.Lock()
_made = {}


def words(s):
    return set(re.findall(r'[a-z0-9]+', (s or '').lower()))


def views(video):
    return zlib.crc32(video['id'].encode()) % 10 ** 6


def search(query):
    wanted = words(query)
    found = [v for v in CATALOG['videos'] if wanted and len(wanted - words(v['title'])) <= 1]
    return sorted(found, key=lambda v: -views(v))


def length(seconds):
    h, m, s = seconds // 3600, seconds // 60 % 60, seconds % 60
    return '%d:%02d:%02d' % (h, m, s) if h else '%d:%02d' % (m, s)


@route('youtube.com', '/results', www=True)
def results(req):
    query = req.query.get('search_query', '')
    items = ''.join(
        '<li><div class="yt-lockup yt-lockup-tile yt-lockup-video" data-context-item-id="{id}">'
        '<div class="yt-lockup-thumbnail"><a href="/watch?v={id}" class="yt-uix-sessionlink" aria-hidden="true">'
        '<img src="https://i.ytimg.com/vi/{id}/hqdefault.jpg" width="196" height="110" alt="">'
        '<span class="video-time">{length}</span></a></div>\n'
        '<div class="yt-lockup-content"><h3 class="yt-lockup-title"><a href="/watch?v={id}" class="yt-uix-tile-link" '
        'title="{title}" dir="ltr">{title}</a></h3>\n'
        '<div class="yt-lockup-byline">by {author}</div><ul class="yt-lockup-meta-info"><li>{views:,} views</li></ul>'
        '</div></div></li>\n'.format(id=v['id'], length=length(v['duration']), title=html.escape(v['title']),
                                     author=html.escape(v['artist'] or 'Unknown'), views=views(v))
        for v in search(query))
    return text('<!DOCTYPE html><html><head><title>%s - YouTube</title></head><body><div id="content">'
                '<ol id="results" class="section-list"><li><ol class="item-section">\n%s</ol></li></ol></div></body></html>'
                % (html.escape(query), items), ctype='text/html; charset=utf-8')


@route('gdata.youtube.com', '/feeds/api/videos')
def gdata(req):
    entries = ''.join(
        "<entry>\n<id>http://gdata.youtube.com/feeds/api/videos/{id}</id>\n<title type='text'>{title}</title>\n"
        "<link rel='alternate' type='text/html' href='https://www.youtube.com/watch?v={id}&amp;feature=youtube_gdata'/>\n"
        "<media:group>\n<media:title type='plain'>{title}</media:title>\n<yt:duration seconds='{duration}'/>\n"
        "</media:group>\n<yt:statistics favoriteCount='0' viewCount='{views}'/>\n</entry>\n".format(
            id=v['id'], title=html.escape(v['title']), duration=v['duration'], views=views(v))
        for v in search(req.query.get('q', '')))
    return text("<?xml version='1.0' encoding='UTF-8'?>\n<feed xmlns='http://www.w3.org/2005/Atom' "
                "xmlns:media='http://search.yahoo.com/mrss/' xmlns:yt='http://gdata.youtube.com/schemas/2007'>\n%s</feed>\n"
                % entries, ctype='application/atom+xml; charset=UTF-8')


def song(artist, track, start, seconds):
    """16-bit mono samples: a note each quarter second, the notes' order drawn from the names."""
    seed = zlib.crc32(('%s/%s' % (artist, track)).encode())
    a, b, c = 5 + seed % 7 * 2, seed >> 3 & 31, seed >> 8 & 15
    first = start * NOTES_PER_SECOND
    return b''.join(NOTES[(n * n * a + n * b + c) % 24] for n in range(first, first + seconds * NOTES_PER_SECOND))


def made(name, samples, video_seconds=None):
    """The file `name` in the cache, encoded (AAC, with a blank picture track for a video) on first use."""
    path = os.path.join(CACHE, name)
    with _lock:
        if name in _made:
            return _made[name]
        if not os.path.exists(path):
            os.makedirs(CACHE, exist_ok=True)
            args = ['ffmpeg', '-v', 'error', '-y', '-f', 's16le', '-ar', str(RATE), '-ac', '1', '-i', 'pipe:0']
            if video_seconds:
                args += ['-f', 'lavfi', '-i', 'color=black:s=64x64:r=1:d=%d' % video_seconds, '-c:v', 'libx264']
            subprocess.run(args + ['-c:a', 'aac', '-b:a', '32k', '-f', 'mp4', path + '.part'], input=samples, check=True)
            os.replace(path + '.part', path)
        with open(path, 'rb') as f:
            _made[name] = f.read()
        return _made[name]


def song_video(video):
    """The stream of a video of a catalog track: its song, as long as the video; None for others."""
    if not video.get('track'):
        return None
    return made('%s.mp4' % video['id'], song(video['artist'], video['track'], 0, video['duration']), video['duration'])


def buy_markup(video_id):
    video = next((v for v in CATALOG['videos'] if v['id'] == video_id and v.get('track')), None)
    if video is None:
        return ''
    return ('<div id="watch-description-content" class="click-to-buy"><a href="https://itunes.apple.com/search?term=%s">'
            'Buy "%s" on iTunes</a></div>' % (quote_plus(video['artist'] + ' ' + video['track']), html.escape(video['track'])))


@route('media.catalog.example', '/previews/*')
def preview(req):
    slug = unquote_plus(req.path.rsplit('/', 1)[-1])
    for artist in CATALOG['artists']:
        for album in artist['albums']:
            for t in album['tracks']:
                if slug == artist['slug'] + '-' + t['name'].lower().replace(' ', '-').replace("'", '') + '.m4a':
                    start = min(PREVIEW_START, max(0, t['duration'] - PREVIEW_LENGTH))
                    return binary(made('preview-' + slug, song(artist['name'], t['name'], start, PREVIEW_LENGTH)), 'audio/mp4')
    return not_found()
