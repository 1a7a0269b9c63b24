/*
 * Builds a search feed URL from a free-text query and returns the downloaded response body as
 * text.
 */
using System;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using VALMEBEX.Miscellaneous.Tools;

    /// <summary>
    /// Basic request to youtube api
    /// </summary>
    public class YoutubeApiRequester : IYoutubeApiRequester
    {
        private const string BaseUrl = @"http://gdata.youtube.com/feeds/api/videos?q={0}";

        public string GetSearchResult(string request)
        {
            // The whole query is percent-escaped, so "a & b" becomes "a%20%26%20b" and cannot
            // break the q parameter.
            var url = String.Format(BaseUrl, Uri.EscapeDataString(request));
            return WebHelper.GetAllWebContentAsText(url, new WebHelper.WebContext());
        }
    }
}
