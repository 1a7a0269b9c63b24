/*
 * Looks up songs on the iTunes Search API for a track's artist and name, and turns the results
 * into standard entries that hold a preview URL and a duration. GetEntry and GetEntries share one
 * path. GetResponseResult downloads the JSON through the infrastructure's network factory.
 * GetSortedResultsArray keeps results that have a preview URL and track name and orders them by
 * Levenshtein similarity to the requested name. GetItunesStandardEntries then reads each into an
 * entry. GetEntry keeps only the best-ranked usable result and GetEntries keeps all of them, while
 * network and parse errors are not caught here and reach the caller.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using VALMEBEX.Player.InfoSearch.Models;
    using VALMEBEX.Player.Infrastructure.Abstract;
    using VALMEBEX.Player.PluginCommons;
    using VALMEBEX.Player.YoutubeContentSearcher.Entries;
    using SharpJSON;
    using SimMetricsApi;
    using SimMetricsMetricUtilities;

    public class ItunesStandardEntriesProvider
    {
        private const string BaseITunesUrl = "https://itunes.apple.com/search?entity=song&term=";
        private const int WaitingTimeout = 10000;
        private const string ITunesUserAgent = @"iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
        private readonly IInfrastructure _infrastructure;

        /// <summary>
        /// The descending sort below places the highest similarity score first.
        /// </summary>
        AbstractStringMetric _metric = new Levenstein();

        public ItunesStandardEntriesProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        /// <summary>
        /// Returns null when iTunes returns no results, and also null when none has a usable
        /// preview URL, through FirstOrDefault on an empty array.
        /// </summary>
        public ItunesStandardEntry GetEntry(ITrack track)
        {
            JSONObject[] sortedArray = GetSortedResultsArray(track);

            if (sortedArray == null)
            {
                return null;
            }

            return GetItunesStandardEntries(sortedArray).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when iTunes returns no results, but an empty array when results exist yet
        /// none has both a preview URL and a track name.
        /// </summary>
        public ItunesStandardEntry[] GetEntries(Track track)
        {
            JSONObject[] sortedArray = GetSortedResultsArray(track);

            if (sortedArray == null)
            {
                return null;
            }

            return GetItunesStandardEntries(sortedArray, false);
        }

        private JSONObject[] GetSortedResultsArray(ITrack track)
        {
            JSONObject itunesResults = new JSONObject(GetResponseResult(track));
            JSONArray resultsInfo = itunesResults.Get("results") as JSONArray;

            if (resultsInfo.Length == 0)
            {
                return null;
            }

            return GetTracksSortedByNameSimilarity(track, resultsInfo);
        }

        /// <summary>
        /// needReturnFirst defaults to true, which stops at the first result with a preview URL;
        /// results without one are skipped either way.
        /// </summary>
        private ItunesStandardEntry[] GetItunesStandardEntries(JSONObject[] sortedArray, bool needReturnFirst = true)
        {
            string url = string.Empty;
            var duration = TimeSpan.Zero;
            var resultList = new List<ItunesStandardEntry>();

            for (int i = 0; i < sortedArray.Length; i++)
            {
                var result = new ItunesStandardEntry();

                // Any exception while reading either field resets both, so that result is skipped
                // instead of aborting the whole list.
                try
                {
                    url = sortedArray[i].GetString("previewUrl");
                    duration = TimeSpan.FromMilliseconds(sortedArray[i].GetInt("trackTimeMillis"));
                }
                catch (Exception)
                {
                    url = string.Empty;
                    duration = TimeSpan.Zero;
                }

                if (!string.IsNullOrEmpty(url))
                {
                    result.Url = url;
                    result.Duration = duration;

                    resultList.Add(result);
                    
                    if (needReturnFirst)
                    {
                        break;
                    }
                }
            }

            return resultList.ToArray();
        }

        private string GetResponseResult(ITrack track)
        {
            // The term is the escaped artist, a literal plus, then the escaped title, e.g. artist
            // "Foo Bar" and title " Baz " give "term=Foo%20Bar+Baz"; Trim strips only spaces.
            string url = string.Format("{0}{1}+{2}", BaseITunesUrl, Uri.EscapeDataString(track.ArtistName.Trim(' ')), Uri.EscapeDataString(track.TrackName.Trim(' ')));
            var webRequest = _infrastructure.NetworkInfrastructure.Create(url);
            webRequest.Timeout = WaitingTimeout;
            webRequest.UserAgent = ITunesUserAgent;

            string responseJson = string.Empty;
            // The using blocks dispose the response and the reader even if reading fails.
            using (var response = webRequest.GetResponse() as HttpWebResponse)
            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                responseJson = sr.ReadToEnd();
            }
            return responseJson;
        }

        private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
        {
            var similarityArray = new Dictionary<JSONObject, double>();
            for (int i = 0; i < inputArray.Length; i++)
            {
                JSONObject resultObject = inputArray.Get(i) as JSONObject;

                // Results lacking a preview URL or track name are dropped before ranking, and both
                // names are lowercased so case does not affect the score.
                if (!string.IsNullOrEmpty(resultObject.GetString("previewUrl")))
                {
                    string itunesTrackName = resultObject.GetString("trackName");
                    if (!string.IsNullOrEmpty(itunesTrackName))
                    {
                        double similarity = _metric.GetSimilarity(itunesTrackName.ToLower(), track.TrackName.ToLower());
                        similarityArray.Add(resultObject, similarity);
                    }
                }
            }

            JSONObject[] sortedArray = new JSONObject[similarityArray.Count];
            // OrderByDescending is a stable sort, so equal scores keep the order iTunes returned.
            var orderedArray = similarityArray.OrderByDescending(x => x.Value);
            for (int i = 0; i < similarityArray.Count; i++)
            {
                sortedArray[i] = orderedArray.ElementAt(i).Key;
            }

            return sortedArray;
        }
    }
}
