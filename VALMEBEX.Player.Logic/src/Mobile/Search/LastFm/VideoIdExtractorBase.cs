/*
 * Turns a track JSON object into an artist name and a cleaned track name, then hands both to the
 * subclass's lookup. Any parenthesised edition tag is removed from the track name first. The
 * artist name is read from the "name" field of a nested "artist" object when there is one, and
 * otherwise from a plain "artist" string.
 */
using System;
using System.Text.RegularExpressions;
using SharpJSON;

namespace VALMEBEX.Player.Logic.Mobile.Search.LastFm
{
    public abstract class VideoIdExtractorBase : IVideoIdExtractor
    {
        /// <summary>
        /// Greedy and case-insensitive: "Song (Explicit Version)" becomes "Song", but "A (live) B
        /// (clean)" loses everything from the first "(" to the last ")", leaving "A".
        /// </summary>
        private readonly Regex _versionRegex = new Regex(@"\(.*(explicit|album|clean).*\)", RegexOptions.IgnoreCase);

        public abstract string ExtractVideoId(string artistName, string trackName);

        public string ExtractVideoId(JSONObject lastFmJsonTrack)
        {
            //remove version postfix, if there is any
            var trackName = lastFmJsonTrack.GetString("name");
            // A missing name leaves the track name empty rather than null when it is passed on.
            var correctedTrackName = string.Empty;
            if (trackName != null)
            {
                correctedTrackName = PrepareTrackName(trackName);                
            }

            //get artist name
            string artistName;
            var artistObject = lastFmJsonTrack.GetJSONObjectDefault("artist");
            if (artistObject != null)
            {
                artistName = artistObject.GetString("name");
            }
            else
            {
                artistName = lastFmJsonTrack.GetString("artist");
            }

            return ExtractVideoId(artistName, correctedTrackName);
        }

        private string PrepareTrackName(string trackName)
        {
            try
            {
                trackName = _versionRegex.Replace(trackName, string.Empty);
                trackName = trackName.Trim();
            }
            catch (Exception)
            {
            }

            return trackName;
        }
    }
}
