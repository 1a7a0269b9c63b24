"""Statistics sinks: the program's own statistics host and the analytics collector."""
import base64

from common import record, route, text

# 1x1 transparent GIF, what an analytics collector usually answers
PIXEL = base64.b64decode('R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7')


@route('statistics.valmebex.example', '/event', www=True)
def stats_event(req):
    # user_id, session_id, event, time_offset, experiment_name, case, data
    record('statistics', req.query)
    return text('ok')


@route('google-analytics.com', '/collect', www=True)
def analytics_collect(req):
    # Measurement-Protocol fields (v, tid, t, cid, ec, ea, ev, el ...) in query or form body
    record('analytics', req.params())
    return 200, {'Content-Type': 'image/gif', 'Cache-Control': 'no-cache'}, PIXEL
