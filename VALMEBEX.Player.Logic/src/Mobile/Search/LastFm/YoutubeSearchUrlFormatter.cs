/*
 * Builds a search address from the escaped artist and track joined by "+", e.g. "AC/DC" and
 * "Thunder" give "search_query=AC%2FDC+Thunder".
 */
using System;

namespace VALMEBEX.Player.Logic.Mobile.Search.LastFm
{
    public class YoutubeSearchUrlFormatter
    {
        public string FormatUrl(string artistName, string trackName)
        {
            return String.Format("https://www.youtube.com/results?search_query={0}+{1}", Uri.EscapeDataString(artistName), Uri.EscapeDataString(trackName));
        }
    }
}
