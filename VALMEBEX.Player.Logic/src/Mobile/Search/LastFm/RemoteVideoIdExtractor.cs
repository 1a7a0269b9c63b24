/*
 * Looks up a video ID by sending the artist and track to a configured address as query parameters,
 * and returns the response body unchanged as the ID.
 */
using System;

using VALMEBEX.Miscellaneous.Tools;

namespace VALMEBEX.Player.Logic.Mobile.Search.LastFm
{
    public class RemoteVideoIdExtractor : VideoIdExtractorBase
    {
        private readonly string _remoteUrl;

        public RemoteVideoIdExtractor(string remoteUrl)
        {
            _remoteUrl = remoteUrl;
        }

        public override string ExtractVideoId(string artistName, string trackName)
        {
            var resultMarkup = WebHelper.GetAllWebContentAsText(string.Format("{0}?artistName={1}&trackName={2}", _remoteUrl, EscapeQueryValue(artistName), EscapeQueryValue(trackName)));
            
            return resultMarkup;
        }

        private static string EscapeQueryValue(string value)
        {
            // A null name stays null, which string.Format renders as an empty parameter, e.g.
            // "artistName=&trackName=Song".
            return value == null ? null : Uri.EscapeDataString(value);
        }
    }
}
