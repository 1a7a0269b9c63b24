/*
 * Finds a video ID by fetching the video site's search results page for the artist and track and
 * scanning the markup with a list of patterns. The patterns are tried in their given order. The
 * first one whose first capture group holds non-empty text wins, and if none does, null is
 * returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using VALMEBEX.Miscellaneous.Tools;

namespace VALMEBEX.Player.Logic.Mobile.Search.LastFm
{
    public class YoutubeSearchMarkupVideoIdExtractor : VideoIdExtractorBase
    {
        private YoutubeSearchUrlFormatter _urlFormatter;
        private readonly List<string> _videoIdRegexs;

        public YoutubeSearchMarkupVideoIdExtractor(YoutubeSearchUrlFormatter urlFormatter, List<string> videoIdRegexs)
        {
            _urlFormatter = urlFormatter;
            _videoIdRegexs = videoIdRegexs;
        }

        public override string ExtractVideoId(string artistName, string trackName)
        {
            var youtubeUrl = _urlFormatter.FormatUrl(artistName, trackName);
            var result = WebHelper.GetAllWebContentAsText(youtubeUrl, new WebHelper.WebContext());

            // A pattern with no capture group, or one that does not match, yields an empty
            // Groups[1].Value and is skipped.
            var videoId = _videoIdRegexs
                .Select(regex => new { regex, matchedVideoId = Regex.Match(result, regex).Groups[1].Value })
                .Where(c => c.matchedVideoId != string.Empty)
                .Select(c=>c.matchedVideoId)
                .FirstOrDefault();
            
            return videoId;
        }
    }
}
