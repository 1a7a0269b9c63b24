"""YouTube: watch pages, the embed page, get_video_info and the media streams (googlevideo),
all computed from the catalog's videos.  A video of a catalog track streams that track's song
as long as the video (handlers_youtube_search.song_video), any other video media/tone.mp4 (3 s);
each has a small video track and one AAC sound track.

Stream entries are plain (`url`, signature included) or ciphered (`signatureCipher` =
s, sp, url): `s` is the real signature scrambled by scramble(), which the player's decipher
function undoes (the same function ships in the audio extractor as
SignatureDeciphers/JsDecipherData.xml).  The media host answers 403 to a wrong signature."""
import hashlib
import json
import os
import time
from urllib.parse import quote, urlencode

from common import CATALOG, HERE, binary, not_found, route, text
from handlers_youtube_search import buy_markup, song_video

VIDEOS = {v['id']: v for v in CATALOG['videos']}
MEDIA_HOST = 'rr1---sn-vgqsknlz.googlevideo.com'
with open(os.path.join(HERE, 'media', 'tone.mp4'), 'rb') as f:
    MEDIA = f.read()

# itag: (list, mimeType, quality label, bitrate, ciphered)
FORMATS = {
    '18': ('formats', 'video/mp4; codecs="avc1.42001E, mp4a.40.2"', '360p', 560000, True),
    '136': ('adaptiveFormats', 'video/mp4; codecs="avc1.4d401f"', '720p', 1100000, True),
    '140': ('adaptiveFormats', 'audio/mp4; codecs="mp4a.40.2"', None, 64000, False),
}
AGE_GATE = 'Sign in to confirm your age'


def signature(video_id, itag):
    h = hashlib.sha1(('%s/%s/valmebex' % (video_id, itag)).encode()).hexdigest().upper()
    return h[:20] + '.' + h[20:]


def _swap(a, b):
    a[0], a[b % len(a)] = a[b % len(a)], a[0]


def decipher(s):
    """What the player's decipher function does."""
    a = list(s)
    _swap(a, 23)
    a.reverse()
    del a[:3]
    _swap(a, 61)
    a.reverse()
    del a[:1]
    return ''.join(a)


def scramble(sig):
    """decipher's steps undone, last to first."""
    pad = hashlib.md5(sig.encode()).hexdigest().upper()
    a = [pad[0]] + list(sig)
    a.reverse()
    _swap(a, 61)
    a = list(pad[1:4]) + a
    a.reverse()
    _swap(a, 23)
    return ''.join(a)


assert decipher(scramble(signature('x', 18))) == signature('x', 18)


def media(video_id):
    """The video's song (handlers_youtube_search) for a video of a catalog track, else tone.mp4."""
    return song_video(VIDEOS[video_id]) or MEDIA


def stream(video_id, itag):
    kind, mime, label, bitrate, ciphered = FORMATS[itag]
    size = len(media(video_id))
    url = 'https://%s/videoplayback?%s' % (MEDIA_HOST, urlencode({
        'expire': int(time.time()) + 21540, 'id': video_id, 'itag': itag, 'source': 'youtube',
        'mime': mime.split(';')[0], 'clen': size}))
    entry = {'itag': int(itag), 'mimeType': mime, 'bitrate': bitrate, 'contentLength': str(size),
             'quality': 'medium' if label else 'tiny'}
    if label:
        entry['qualityLabel'] = label
    if ciphered:
        entry['signatureCipher'] = 's=%s&sp=sig&url=%s' % (quote(scramble(signature(video_id, itag))),
                                                           quote(url, safe=''))
    else:
        entry['url'] = url + '&sig=' + signature(video_id, itag)
    return kind, entry


def player_response(video_id, gated=False):
    """The player response: streams for a known video, ERROR for an unknown one, and no
    streams behind the age gate."""
    response = {'responseContext': {'serviceTrackingParams': [{'service': 'CSI'}]}}
    v = VIDEOS.get(video_id)
    if v is None:
        response['playabilityStatus'] = {'status': 'ERROR', 'reason': 'Video unavailable'}
        return response
    if gated:
        response['playabilityStatus'] = {'status': 'LOGIN_REQUIRED', 'reason': AGE_GATE,
                                         'desktopLegacyAgeGateReason': 1}
    else:
        response['playabilityStatus'] = {'status': 'OK', 'playableInEmbed': True}
        streaming = {'expiresInSeconds': '21540', 'formats': [], 'adaptiveFormats': []}
        for itag in FORMATS:
            kind, entry = stream(video_id, itag)
            streaming[kind].append(entry)
        response['streamingData'] = streaming
    response['videoDetails'] = {
        'videoId': video_id, 'title': v['title'], 'lengthSeconds': str(v['duration']),
        'keywords': [k for k in (v['artist'], v['track']) if k], 'author': v['artist'] or 'Unknown',
        'thumbnail': {'thumbnails': [{'url': 'https://i.ytimg.com/vi/%s/hqdefault.jpg?sqp=-oaymwE' % video_id,
                                      'width': 480, 'height': 360}]}}
    return response


def age_restricted(video_id):
    return VIDEOS.get(video_id, {}).get('age_restricted', False)


def page(title, body):
    return text('<!DOCTYPE html><html><head><title>%s</title></head><body>%s</body></html>' % (title, body),
                ctype='text/html; charset=utf-8')


@route('youtube.com', '/watch', www=True)
def watch(req):
    video_id = req.query.get('v', '')
    gated = age_restricted(video_id)
    title = VIDEOS[video_id]['title'] + ' - YouTube' if video_id in VIDEOS else 'YouTube'
    gate = '<div id="player-age-gate-content">%s</div>' % AGE_GATE if gated else ''
    return page(title, '%s%s<div id="player"></div><script nonce="yt">var ytInitialPlayerResponse = %s;'
                       'var meta = document.createElement(\'meta\');</script>'
                % (gate, buy_markup(video_id), json.dumps(player_response(video_id, gated))))


@route('youtube.com', '/embed/*', www=True)
def embed(req):
    """The embedded player: the legacy ytplayer.config, playable also behind the age gate."""
    video_id = req.path.rsplit('/', 1)[-1]
    config = {'args': {'video_id': video_id, 'player_response': json.dumps(player_response(video_id))},
              'assets': {'js': '/s/player/5a3b6271/player_ias.vflset/en_US/base.js'}}
    return page('YouTube', '<script>var ytplayer = ytplayer || {};ytplayer.config = %s;'
                           'ytplayer.load = function () {};</script>' % json.dumps(config))


@route('youtube.com', '/get_video_info', www=True)
def get_video_info(req):
    video_id = req.query.get('video_id', '')
    failure = ((100, 'Video unavailable') if video_id not in VIDEOS
               else (150, AGE_GATE) if age_restricted(video_id) else None)
    if failure:
        return text(urlencode({'status': 'fail', 'errorcode': failure[0], 'reason': failure[1],
                               'player_response': json.dumps(player_response(video_id, True))}),
                    ctype='application/x-www-form-urlencoded')
    v = VIDEOS[video_id]
    return text(urlencode({'status': 'ok', 'video_id': video_id, 'title': v['title'],
                           'length_seconds': v['duration'],
                           'keywords': ','.join(k for k in (v['artist'], v['track']) if k),
                           'player_response': json.dumps(player_response(video_id), separators=(',', ':'))}),
                ctype='application/x-www-form-urlencoded')


@route(MEDIA_HOST, '/videoplayback')
def videoplayback(req):
    video_id, itag = req.query.get('id', ''), req.query.get('itag', '')
    if video_id not in VIDEOS or itag not in FORMATS:
        return not_found()
    if req.query.get('sig', req.query.get('signature')) != signature(video_id, itag):
        return text('wrong signature\n', 403)
    return binary(media(video_id), FORMATS[itag][1].split(';')[0])
