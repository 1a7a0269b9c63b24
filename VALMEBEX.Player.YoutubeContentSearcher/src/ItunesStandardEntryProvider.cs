/*
 * Looks up a track through the iTunes song search service and turns the matching results into
 * entries that hold a preview URL and a duration. Before the request, the artist and title are
 * cleaned of featured-artist markers, truncated endings and a few special spellings. After it,
 * only results with a preview are kept, and only when both title and artist are close to the
 * cleaned names; these are ordered best first by averaged Levenstein similarity. GetEntry takes
 * the first usable result and GetEntries takes all of them, and both return null when the service
 * reports no results at all.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using VALMEBEX.Player.Infrastructure.Abstract;
    using VALMEBEX.Player.InfoSearch.Models;
    using VALMEBEX.Player.PluginCommons;
    using VALMEBEX.Player.YoutubeContentSearcher.Entries;
    using SharpJSON;
    using SimMetricsApi;
    using SimMetricsMetricUtilities;

    public class ItunesStandardEntryProvider : IStandardEntryProvider
    {
        #region Constants

        private const string BaseITunesUrl = "https://itunes.apple.com/search?entity=song&term=";
        /// <summary>
        /// Request timeout in milliseconds, so 10 seconds.
        /// </summary>
        private const int WaitingTimeout = 10000;
        private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

        #endregion

        #region Fields

        private readonly IInfrastructure _infrastructure;
        /// <summary>
        /// Levenstein metric from SimMetrics, used for both the title score and the artist score in
        /// GetTracksSortedByNameSimilarity.
        /// </summary>
        private AbstractStringMetric _metric = new Levenstein();

        /// <summary>
        /// Exact, case-sensitive lookups of artist spellings that are searched in plain form
        /// instead; PrepareTrackInfo applies them last, after the featured-artist and truncation
        /// cleanup.
        /// </summary>
        private readonly Dictionary<string, string> SpecialArtists = new Dictionary<string, string>
                                                                         {
                                                                             { "KoЯn", "Korn" },
                                                                             { "P!nk", "Pink" }
                                                                         };

        #endregion

        #region Constructor

        public ItunesStandardEntryProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        #endregion

        #region IStandardEntryProvider methods

        /// <summary>
        /// Returns null when the service has no results, and also when no result passes the
        /// similarity filter or has a readable preview URL, because FirstOrDefault on an empty
        /// array gives null.
        /// </summary>
        public IStandardEntry GetEntry(ITrack track)
        {
            JSONObject[] sortedArray = GetSortedResultsArray(track);

            if (sortedArray == null)
            {
                return null;
            }

            return GetItunesStandardEntries(sortedArray).FirstOrDefault();
        }

        /// <summary>
        /// Unlike GetEntry, this gives an empty array rather than null when results exist but none
        /// survive; null comes back only when the service returned no results.
        /// </summary>
        public ItunesStandardEntry[] GetEntries(Track track)
        {
            JSONObject[] sortedArray = GetSortedResultsArray(track);
            if (sortedArray == null)
            {
                return null;
            }

            return GetItunesStandardEntries(sortedArray, needReturnFirst: false);
        }

        #endregion

        #region Methods

        private JSONObject[] GetSortedResultsArray(ITrack track)
        {
            // The whole response body is parsed as one JSON object, whose "results" array holds
            // the song records.
            JSONObject jsonObject = new JSONObject(GetResponseResult(track));

            var resultsArray = jsonObject.Get("results") as JSONArray;
            if (resultsArray.Length == 0)
            {
                return null;
            }

            return GetTracksSortedByNameSimilarity(track, resultsArray);
        }

        /// <summary>
        /// Walks the results in the given order and copies previewUrl and trackTimeMillis into a
        /// new entry, skipping any result whose fields can't be read or whose preview URL is empty.
        /// With needReturnFirst the loop stops after the first kept entry, so the array then has at
        /// most one element.
        /// </summary>
        private ItunesStandardEntry[] GetItunesStandardEntries(JSONObject[] sortedArray, bool needReturnFirst = true)
        {
            string url = string.Empty;
            TimeSpan duration = default(TimeSpan);
            List<ItunesStandardEntry> standardEntries = new List<ItunesStandardEntry>();

            for (int i = 0; i < sortedArray.Length; i++)
            {
                ItunesStandardEntry entry = new ItunesStandardEntry();

                try
                {
                    url = sortedArray[i].GetString("previewUrl");
                    duration = TimeSpan.FromMilliseconds(sortedArray[i].GetInt("trackTimeMillis"));
                }
                catch (Exception)
                {
                    // Resetting both values keeps a failed read from reusing the previous result's
                    // URL and duration.
                    url = string.Empty;
                    duration = default(TimeSpan);
                }

                if (!string.IsNullOrEmpty(url))
                {
                    entry.Url = url;
                    entry.Duration = duration;
                    standardEntries.Add(entry);

                    if (needReturnFirst)
                    {
                        break;
                    }
                }
            }

            return standardEntries.ToArray();
        }

        private string GetResponseResult(ITrack track)
        {
            string artistName;
            string trackName;
            PrepareTrackInfo(track, out artistName, out trackName);
            // Each part is escaped separately and joined by a literal plus, so artist "Daft Punk"
            // and title "Get Lucky" give the term Daft%20Punk+Get%20Lucky.
            string webRequestString = string.Format("{0}{1}+{2}", BaseITunesUrl, Uri.EscapeDataString(artistName), Uri.EscapeDataString(trackName));

            IHttpWebRequest webRequest = _infrastructure.NetworkInfrastructure.Create(webRequestString);
            webRequest.Timeout = WaitingTimeout;
            webRequest.UserAgent = ITunesUserAgent;

            string responseString = string.Empty;
            // The response is read to the end as text. A failing request throws out through
            // GetEntry or GetEntries, since no handler in this class surrounds it.
            using (var webResponse = webRequest.GetResponse() as HttpWebResponse)
            {
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responseString = reader.ReadToEnd();
                }
            }
            return responseString;
        }

        private void PrepareTrackInfo(ITrack track, out string artistName, out string trackName)
        {
            artistName = track.ArtistName.Trim();
            trackName = track.TrackName.Trim();

            // Matches from the first featured-artist marker (f/, ft as a whole word, f., & or /)
            // to the end of the name. Because the match runs to the end, one match is the usual
            // count. Example: "Artist & Guest" matches "& Guest", which leaves the artist as
            // "Artist " and turns the title "Song" into "Song (feat. Guest)"; Remove(0, 2) drops
            // the two characters that open the match.
            MatchCollection matchCollection = Regex.Matches(artistName, "(\\bf/|\\bft\\b|\\bf\\.|&|/).*", RegexOptions.IgnoreCase);
            if (matchCollection.Count == 1)
            {
                string matchString = matchCollection[0].ToString();
                if (!string.IsNullOrEmpty(matchString))
                {
                    //Is using for purify artist name
                    artistName = artistName.Replace(matchString, "");

                    //Is using for create search web request
                    string featuredArtistName = matchString.Remove(0, 2).Trim();
                    trackName += " (feat. " + featuredArtistName + ")";
                }
            }

            //Remove truncated ending
            MatchCollection incorrectSymbolCollection = Regex.Matches(artistName, @".+( .+\.\.\.)");
            // Cuts a last word that ends in "...": "Long Song Na..." captures " Na..." and becomes
            // "Long Song". Replace removes every occurrence of the captured text.
            if (incorrectSymbolCollection.Count == 1)
            {
                artistName = artistName.Replace(incorrectSymbolCollection[0].Groups[1].ToString(), "");
            }

            //Remove truncated ending
            MatchCollection trackCollection = Regex.Matches(trackName, @".+( .+\.\.\.)");
            if (trackCollection.Count == 1)
            {
                trackName = trackName.Replace(trackCollection[0].Groups[1].ToString(), "");
            }

            // Runs after the cleanup above, so a key only matches when the cleaned name equals it
            // exactly.
            if (SpecialArtists.ContainsKey(artistName))
            {
                SpecialArtists.TryGetValue(artistName, out artistName);
            }
        }

        /// <summary>
        /// Scores each result that has a non-empty preview URL, title and artist against the
        /// cleaned request names, with both sides lowercased. Results missing the previewUrl key
        /// throw on the read and are skipped.
        /// </summary>
        private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
        {
            Dictionary<JSONObject, double> convertedSortedItems = new Dictionary<JSONObject, double>();

            for (int i = 0; i < inputArray.Length; i++)
            {
                JSONObject jsonObject = inputArray.Get(i) as JSONObject;

                try
                {
                    if (string.IsNullOrEmpty(jsonObject.GetString("previewUrl"))) { continue; }
                }
                catch (Exception)
                {
                    continue;
                }

                string fromITunesTrackName = jsonObject.GetString("trackName");
                if (!string.IsNullOrEmpty(fromITunesTrackName))
                {
                    string fromITunesArtBandName = jsonObject.GetString("artistName");
                    if (!string.IsNullOrEmpty(fromITunesArtBandName))
                    {
                        string initialArtistName;
                        string initialTrackName;
                        // Recomputed for each result from the same track, so it yields the same
                        // names every time; the title includes any "(feat. ...)" suffix added
                        // there.
                        PrepareTrackInfo(track, out initialArtistName, out initialTrackName);

                        double similarityTrackName = _metric.GetSimilarity(fromITunesTrackName.ToLower(), initialTrackName.ToLower().Trim());
                        double similarityArtistName = _metric.GetSimilarity(fromITunesArtBandName.ToLower(), initialArtistName.ToLower().Trim());

                        //skip bad results
                        if (similarityTrackName < 0.6 || similarityArtistName < 0.6)
                        {
                            continue;
                        }

                        // Both scores must reach 0.6 before they are averaged. A title score of
                        // 0.9 and an artist score of 0.7 average to 0.8 and are kept, while 0.95
                        // and 0.5 are dropped above despite the strong title.
                        double similarity = (similarityTrackName + similarityArtistName) / 2;

                        convertedSortedItems.Add(jsonObject, similarity);
                    }
                }
            }

            // Sorted highest average first. An empty dictionary gives an empty array, not null.
            JSONObject[] outputArray = new JSONObject[convertedSortedItems.Count];
            var query = convertedSortedItems
                              .OrderByDescending(x => x.Value); //Sorting by descending

            for (int i = 0; i < convertedSortedItems.Count; i++)
            {
                outputArray[i] = query.ElementAt(i).Key;
            }

            return outputArray;
        }

        #endregion
    }
}
