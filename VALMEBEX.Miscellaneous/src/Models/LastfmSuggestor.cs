/*
 * Fetches Last.fm autocomplete suggestions on a background task, turns each JSON result into an
 * Album, Artist or Track model, and reports the list through SuggestionsUpdated. GetSuggestions
 * stores the newest query in _query. While a request is running (_isBusy), a new call only updates
 * that query. When the running request ends, the event is raised only if its query is still the
 * newest; otherwise a request for the newest query starts. The nested Factory maps the response's
 * "docs" array to models by its "restype" code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Interface;
using SharpJSON;

namespace VALMEBEX.Miscellaneous.Models
{
    public class LastfmSuggestor
    {
        #region Factory class

        private static class Factory
        {
            private const string PreviewUrlPath = "http://userserve-ak.last.fm/serve/34s/";
            
            /// <summary>
            /// Keeps array order and skips entries for which CreateCommon returns null, so an empty
            /// array or all-unknown entries give an empty list.
            /// </summary>
            public static List<Interface.Common> CreateList(JSONArray arr)
            {
                var result = new List<Interface.Common>();
                for (var i = 0; i < arr.Length; i++)
                {
                    var nextItem = CreateCommon(arr.GetJSONObject(i));
                    if (nextItem != null)
                        result.Add(nextItem);
                }

                return result;
            }

            private static Interface.Common CreateCommon(JSONObject obj)
            {
                // GROUP, TAG and any other code fall to default and return null, so CreateList
                // drops them.
                switch (GetType(obj))
                {
                    case LastFMResType.ALBUM:
                        return CreateAlbum(obj);
                    case LastFMResType.ARTIST:
                        return CreateArtist(obj);
                    case LastFMResType.TRACK:
                        return CreateTrack(obj);
                    default:
                        return null;
                }
            }

            private static LastFMResType GetType(JSONObject obj)
            {
                // The integer is cast without a range check, so an unlisted code still yields a
                // value and reaches the default branch.
                return (LastFMResType)obj.GetInt("restype");
            }

            private static Interface.Track CreateTrack(JSONObject obj)
            {
                // Both patterns are greedy and each is applied once, so "A [x] B [y]" loses
                // everything from the first "[" to the last "]". For "Song [Live] (Remaster)", the
                // first step gives "Song  (Remaster)" and the second gives "Song".
                var initBracketRemoverRegex = new Regex(@"\[.*\]", RegexOptions.IgnoreCase);
                var removerRegex = new Regex(@"\(.*bonus.*\)|\(.*mix.*\)|\(.*explicit.*\)|\(.*album.*\)|\(.*clean.*\)|\(.*niverse.*\)|\(.*remaster.*\)", RegexOptions.IgnoreCase);

                var resultTrack = new Interface.Track();
                // If any field read fails, the whole track becomes null and is dropped from the
                // list.
                try
                {
                    resultTrack.TrackName = obj.GetString("track");
                    var match=initBracketRemoverRegex.Match(resultTrack.TrackName);
                    // If the clean-up throws, the name is kept as it stood at that point, and
                    // reading the other fields continues.
                    try
                    {
                        if(match.Success)
                        {
                            resultTrack.TrackName = resultTrack.TrackName.Replace(match.Value, string.Empty).Trim(new char[]{' '});
                        }

                        match = removerRegex.Match(resultTrack.TrackName);
                        if(match.Success)
                        {
                            resultTrack.TrackName = resultTrack.TrackName.Replace(match.Value, string.Empty).Trim(new char[] { ' ' });
                        }
                    }
                    catch (Exception)
                    {}

                    resultTrack.RelatedArtist = new Interface.Artist();
                    resultTrack.RelatedArtist.ArtistName = obj.GetString("artist");
                    resultTrack.Duration = obj.GetInt("duration");
                    resultTrack.Id = obj.GetString("id");
                    // The "image" value is appended to the fixed base path.
                    resultTrack.PreviewUrl = PreviewUrlPath + obj.GetString("image");
                }
                catch (Exception)
                {
                    resultTrack = null;
                }
                return resultTrack;
            }

            /// <summary>
            /// Built like a track, but with no title clean-up and no duration. A failed field read
            /// gives null.
            /// </summary>
            private static Interface.Album CreateAlbum(JSONObject obj)
            {
                var resultAlbum = new Interface.Album();
                try
                {
                    resultAlbum.AlbumName = obj.GetString("album");
                    resultAlbum.RelatedArtist = new Interface.Artist();
                    resultAlbum.RelatedArtist.ArtistName = obj.GetString("artist");
                    resultAlbum.Id = obj.GetString("id");
                    resultAlbum.PreviewUrl = PreviewUrlPath + obj.GetString("image");
                }
                catch (Exception)
                {
                    resultAlbum = null;
                }
                return resultAlbum;
            }

            private static Interface.Artist CreateArtist(JSONObject obj)
            {
                var resultArtist = new Interface.Artist();
                try
                {
                    resultArtist.ArtistName = obj.GetString("artist");
                    resultArtist.Id = obj.GetString("id");
                    resultArtist.PreviewUrl = PreviewUrlPath + obj.GetString("image");
                }
                catch (Exception)
                {
                    resultArtist = null;
                }
                return resultArtist;
            }

            /// <summary>
            /// The values are the numeric "restype" codes found in the response.
            /// </summary>
            private enum LastFMResType
            {
                ARTIST = 6,
                GROUP = 7,
                ALBUM = 8,
                TRACK = 9,
                TAG = 32
            }
        }
        #endregion
        /// <summary>
        /// The query is passed along, so handlers can tell which query the results belong to.
        /// </summary>
        public delegate void SuggestionsUpdatedEventHandler(object sender, string query, List<Interface.Common> results);
        public event SuggestionsUpdatedEventHandler SuggestionsUpdated;

        /// <summary>
        /// The most recently requested query, which the running task compares against when it
        /// finishes.
        /// </summary>
        private string _query;
        private bool _isBusy;

        /// <summary>
        /// A non-null query starts a fetch at once.
        /// </summary>
        public LastfmSuggestor(string query = null)
        {
            if (query != null)
                GetSuggestions(query);
        }

        public void GetSuggestions(string query)
        {
            _query = query;
            // While a request is running, the new query is only recorded, and the running task
            // requests it when it finishes.
            if (_isBusy)
                return;
            _isBusy = true;
            // Runs on the thread pool, so SuggestionsUpdated is raised on that background thread.
            new TaskFactory(TaskScheduler.Default).StartNew(() =>
            {
                List<Interface.Common> results = new List<Interface.Common>();
                try
                {
                    // Hyphens are removed before escaping, so "jay-z" is sent as q=jayz.
                    var request = (HttpWebRequest)HttpWebRequest.Create(string.Format("http://www.last.fm/search/autocomplete?q={0}&force=1", Uri.EscapeDataString(query.Replace("-", string.Empty))));
                    using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        var jsonObj = new JSONObject(reader.ReadToEnd());
                        var respObj = jsonObj.GetJSONObject("response");
                        results = Factory.CreateList(respObj.GetJSONArray("docs"));
                        
                    }
                }
                catch (Exception)
                {
                    // the empty results are reported below
                }
                // Cleared before the check, so the call to GetSuggestions below is not turned away
                // as busy.
                _isBusy = false;
                // A mismatch means a newer query arrived during the request, so these results are
                // discarded and the newest query is fetched.
                if(_query==query)
                {
                    if(SuggestionsUpdated!=null)
                        SuggestionsUpdated(this, query, results);
                }
                else
                {
                    GetSuggestions(_query);
                }
            });
        }
    }
}
