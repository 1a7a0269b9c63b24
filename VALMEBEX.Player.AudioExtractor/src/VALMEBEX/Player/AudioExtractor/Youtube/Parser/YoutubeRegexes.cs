/*
 * Holds static regular expressions that recognise YouTube URL kinds and pull fields out of pages,
 * query strings and feeds. The nested types only group the patterns, and most members are static
 * fields. In each pattern, the first capture group, or the named group where one exists, carries
 * the wanted value.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    public class YoutubeRegexes
    {
        public YoutubeRegexes()
        {
        }

        #region Extra Regex (String Parsing only)

        /// <summary>
        /// The uploads pattern comes before the plain title pattern, because the plain pattern also
        /// matches "Uploads by" titles and would capture the whole text.
        /// </summary>
        public static readonly List<Regex> TitleParsers = new List<Regex>
        {
            new Regex("<title type='text'>Uploads by (.+?)</title>"),
            new Regex("<title type='text'>(.+?)</title>"),
            new Regex("<meta property=\"og:title\" content=\"(.+?)\">"),
            new Regex("<meta name=\"title\" content=\"(.+?)\">"),
            new Regex("<meta property=\"og:image\" content=\"(.+?)\">"),
            new Regex("<title>(.+?)</title>")
        };

        /// <summary>
        /// Group 1 of each pattern captures an image URL. The first pattern requires the literal
        /// run of spaces after channel-thumb.
        /// </summary>
        public static readonly List<Regex> ThumbnailParsers = new List<Regex>
        {
            new Regex(
                @"<span class=""channel-thumb            [\s\S]+?<img.+src=""(.+?)"""),
            new Regex("<meta property=\"og:image\" content=\"(.+?)\">"),
            new Regex("<img class=\"channel-header-profile-image\" src=\"(.+?)\"")
        };

        #endregion

        #region Regex for parsing (NOT ONLY SIMPLE STRING!)
        public struct Is
        {
            /// <summary>
            /// Group 1 is the video id. The pattern matches youtu.be/ID, watch?...v=ID with v
            /// anywhere in the query, and the /v/, /e/ and /embed/ paths. Example:
            /// watch?feature=x&amp;v=abc_1 yields abc_1.
            /// </summary>
            public static readonly Regex SingleVideo =
                new Regex(@"(?:https?://)?(?:youtu\.be/|(?:\w+\.)?(?:youtube\.com/(?:watch|watch_popup)?\?(?:.+&)?v=|youtube\.com/(?:v|e|embed)/))([A-Za-z0-9_-]+)");

            /// <summary>
            /// Named group PlayListPrefix holds the parameter name (p, a or list), and group 1
            /// holds the list id. The p/ path form also matches.
            /// </summary>
            public static readonly Regex Playlist =
                new Regex(
                    "(?:https?://)?(?:\\w+\\.)?youtube\\.com/(?:(?:course|view_play_list|my_playlists|playlist)\\?.*?(?<PlayListPrefix>p|a|list)=|p/)([0-9A-Za-z-_]+)");

            /// <summary>
            /// Requires a trailing &amp;, so a query that ends the input without one does not
            /// match. Group 1 is the lazily matched term.
            /// </summary>
            public static readonly Regex SearchQuery =
                new Regex("(?:(?:(?:https?://)?(?:\\w+\\.)?youtube\\.com/results\\?search_query=)|ytuser:)(.+?)[&]");

            /// <summary>
            /// Matches ytsearchN:term or ytsearchall:term. Group 1 is the count or "all", and stays
            /// unset when neither is given.
            /// </summary>
            public static readonly Regex SearchQuerySpecConstruction = new Regex(@"ytsearch(\d+|all)?:[\s\S]+");

            /// <summary>
            /// Group 1 holds a show id, and group 2 a channel id made of SW plus eleven characters.
            /// Only one of the two is set per match.
            /// </summary>
            public static readonly Regex Show =
                new Regex(
                    @"(?:(?:https?://)?(?:\w+\.)?youtube\.com/)(?:show/([A-Za-z0-9_-]+)|channel/(SW[A-Za-z0-9_-]{11}))");

            /// <summary>
            /// The second alternative accepts any first path segment of two or more characters, so
            /// on its own it also matches paths such as watch.
            /// </summary>
            public static readonly Regex UserChannel =
                new Regex(
                    @"(?:(?:(?:https?://)?(?:\w+\.)?youtube\.com/(?:user|channel|artist)/)|(?:(?:https?://)?(?:\w+\.)?youtube\.com/)|ytuser:)([A-Za-z0-9_-]{2,})");
            

        }

        public struct SingleVideoParse
        {
            /// <summary>
            /// Query-string form: group 1 is the raw value up to the next &amp; or the end of the
            /// input.
            /// </summary>
            public static readonly Regex FmtMap = new Regex("url_encoded_fmt_stream_map=(.+?)(&|$)");
            /// <summary>
            /// Page form: group 1 is the value inside the JSON-style quoted field and stops at the
            /// first double quote.
            /// </summary>
            public static readonly Regex FmtMapPage =
                new Regex(@"""url_encoded_fmt_stream_map"":\s""(.*?)""");
            public static readonly Regex AdaptiveFmtMapPage = new Regex(@"""adaptive_fmts"":\s""(.*?)""");
            public static readonly Regex Title = new Regex("title=(.+?)(&|$)");
            public static readonly Regex Thumbnail = new Regex("thumbnail_url=(.+?)(&|$)");
            public static readonly Regex Duration = new Regex("length_seconds=(.+?)(&|$)");
            /// <summary>
            /// Named group path captures the player script path with backslash-escaped slashes, as
            /// they appear in embedded JSON.
            /// </summary>
            public static readonly Regex BaseJs = new Regex(@"""(?<path>\\/yts\\/jsbin\\/player.+?base\.js)""");
        }

        public static class RssParse
        {
            /// <summary>
            /// Compiled, unlike the other patterns, which trades startup cost for faster repeated
            /// matching.
            /// </summary>
            public static readonly Regex AdaptiveFmtMapPage =
                new Regex(@"adaptive_fmts=(.*?)(&|$)", RegexOptions.Compiled);

            public static readonly Regex FmtMap =
                new Regex(@"url_encoded_fmt_stream_map=(.*?)(&|$)", RegexOptions.Compiled);
        }

        public struct HardParse
        {
            public static readonly Regex Url = new Regex("(/watch[?]v=(?:\"(?<1>[^'']*)\"|(?<1>\\S+)))[&]");
            public static readonly Regex Title = new Regex("<span.+?title video-title.+?>(.+?)</span>");
            public static readonly Regex Thumbnail = new Regex(@"<img src=""(.+?)""");
            public static readonly Regex Duration = new Regex("<span class=\"video-time\">(.+?)</span>");
            public static readonly Regex Date = new Regex("date");
            public static readonly Regex Description = new Regex("description");
            public static readonly Regex Views = new Regex("<span class=\"video-view-count\">([\\s\\S]+?)</span>");
        }

        public struct MainParse
        {
            public static readonly Regex Url = new Regex("www.youtube.com/watch[?]v=(?:\"(?<1>[^'']*)\"|(?<1>\\S+))[&]");
            public static readonly Regex Title = new Regex("<media:title type='plain'>(.+?)</media:title>");
            /// <summary>
            /// Groups 1 to 3 capture the thumbnail URL, height and width from a media feed entry.
            /// </summary>
            public static readonly Regex Thumbnail = new Regex("<media:thumbnail url='(.+?)' height='([0-9]+)' width='([0-9]+)'");
            public static readonly Regex Duration = new Regex("<yt:duration seconds='(.+?)'/>");
            public static readonly Regex Date = new Regex("<published>(.+?)</published>");
            /// <summary>
            /// The leading spaces are part of the pattern, so only indented lines match. Group 1
            /// can span lines because it uses [\s\S].
            /// </summary>
            public static readonly Regex Description = new Regex("            <media:description type='plain'>([\\s\\S]+?)</media:description>");
            public static readonly Regex Views = new Regex("            <yt:statistics.+?viewCount='(.+?)'/>");
        }

        #endregion
    }
}
