/*
 * Looks up a playable audio URL for a track on a remote music search site and reports it through
 * events. Start resets the result list and queues StartInternal on a pool task. StartInternal
 * calls ObtainTrackUrl, which requests the search page once to collect cookies, then fetches it
 * again with them and passes the HTML to ObtainTrackId. There ParseTracks keeps only the regex
 * matches whose normalized artist and title equal the track's, and a duration rule picks one.
 * FillContentInfo resolves that entry's redirects and adds a ContentInfo, then Completed fires
 * with the list; any exception raises ErrorOccured instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;
using System.Net;
using System.IO;

namespace VALMEBEX.Player.ContentSearch
{
    public class VplayerContentSearcher : IContentSearcher
    {
        /// <summary>
        /// Both templates insert the keyword (artist, a space, title) directly as a path segment,
        /// so the same URL is requested once for cookies and once for the page.
        /// </summary>
        private const string MobileSearchUrlTemplate = "http://vpleer.ru/music/{0}/";
        private const string MobileSearchRootTemplate = "http://vpleer.ru/music/{0}/";
        /// <summary>
        /// 5*1000 = 5000 milliseconds, used for both connect and read-write timeouts in
        /// PrepareCookies and GetPage; CheckForRedirection does not set it.
        /// </summary>
        private const int WebTimeout = 5*1000;
        /// <summary>
        /// Static, so it is chosen once in the static constructor and every request from every
        /// searcher in the process sends the same user agent.
        /// </summary>
        private static string _userAgent;
        private bool _isSearching;

        static VplayerContentSearcher()
        {
            _userAgent = UserAgents.GetRandomUserAgents();
        }

        /// <summary>
        /// Replaces contentInfos with a fresh list under the lock, queues StartInternal with the
        /// track as state and returns at once; results arrive only through Completed or
        /// ErrorOccured on a pool thread. A search still running from an earlier call then adds to
        /// and reports the new list.
        /// </summary>
        public void Start(ITrack track)
        {
            lock (_thisLock)
            {
                contentInfos = new List<IContentInfo>();
                new TaskFactory(TaskScheduler.Default)
                    .StartNew(StartInternal, track);
            }
        }

        public void Stop()
        {
            
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        /// <summary>
        /// Passes the shared list itself; after a single search it holds no entry when nothing was
        /// chosen, otherwise one.
        /// </summary>
        private void NotifyOnCompleted(ITrack track)
        {
            Completed.Raise(this, track, contentInfos);
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
            ErrorOccured.Raise(this, exception, track);
        }

        /// <summary>
        /// Requests the search URL with a fresh CookieContainer only to collect the cookies the
        /// server sets, and discards the body. A non-200 status throws here, and GetResponse throws
        /// on error statuses, so both surface through ObtainTrackUrl.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
           
            // создание веб-запроса
            var request = (HttpWebRequest) WebRequest.Create(string.Format(MobileSearchRootTemplate, keyword));
            request.Timeout = WebTimeout;
            request.ReadWriteTimeout = WebTimeout;
            request.UserAgent = _userAgent;
            request.CookieContainer = new CookieContainer();

            using (var response = (HttpWebResponse) request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        stream.ReadToEnd();
                        return response.Cookies;
                    }
                }

                throw new Exception("VplayerContentSearcher: PrepareCookies failed, because esponse.StatusCode=" + response.StatusCode.ToString());
            }
        }

        /// <summary>
        /// Swapped by Start on each call and appended to by FillContentInfo.
        /// </summary>
        private List<IContentInfo> contentInfos = new List<IContentInfo>();
        /// <summary>
        /// Guards Start's list swap and the flag writes in StartInternal.
        /// </summary>
        private object _thisLock = new object();

        /// <summary>
        /// If ObtainTrackUrl returns null because nothing matched, Completed still fires with an
        /// empty list. Any exception clears the flag and raises ErrorOccured instead, and Completed
        /// is not raised.
        /// </summary>
        private void StartInternal(object state)
        {
            // state is the track passed by Start; as yields null for any other object.
            var track = state as ITrack;

            try
            {
                lock (_thisLock)
                {
                    _isSearching = true;
                }
                var playerTrack = ObtainTrackUrl(track);

                if (playerTrack != null)
                {
                    FillContentInfo(playerTrack, track);
                }

                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnCompleted(track);

            }
            catch (Exception x)
                {
                    _isSearching = false;
                NotifyOnError(x, track);
            }

        }

        /// <summary>
        /// Returns the whole body as a string; a null cookieCollection leaves the request without
        /// any cookie container.
        /// </summary>
        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string result = null;

            var request = (HttpWebRequest) WebRequest.Create(url);
            request.UserAgent = _userAgent;
            request.Timeout = WebTimeout;
            request.ReadWriteTimeout = WebTimeout;

            if (cookieCollection != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookieCollection);
            }

            using (var response = (HttpWebResponse) request.GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                result = stream.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// One parsed search result; TimeDelta is the absolute difference in seconds between its
        /// duration and the requested track's.
        /// </summary>
        private class VpleerTrack
        {
            public string Artist;
            public string TrackName;
            public TimeSpan Duration;
            public double TimeDelta;
            public string Url;
        }

        /// <summary>
        /// If the average delta exceeds 90 seconds, takes the first result within a third of that
        /// average. For example, deltas 200, 130, 100 give an average of 143.3 and a tolerance of
        /// 47.8, so 130 (off by 13.3) is chosen. Otherwise takes the first result with the smallest
        /// delta. Returns null when none survives ParseTracks or none falls within the tolerance.
        /// </summary>
        private VpleerTrack ObtainTrackId(string searchPageContent, ITrack track)
        {
            try
            {
                // Group 2 captures the play(...) arguments, group 3 the bold ausong text, group 4
                // the auname span and group 5 the time div; Singleline lets the dot cross line
                // breaks.
                var regex = new Regex(
                    @"(<li id=""audio.*?"" class=""music"">[\w\W]*?onclick=""return play\((.*?)\).*?<span class=""ausong""><b>(.*?)</b>.*?class=""auname"">(.*?)</span>.*?<div class=""time"">(.*?)</div>.*?<div class=""lyrics"">)",
                    RegexOptions.Singleline);

                var matches = regex.Matches(searchPageContent);

                var playerTracks = ParseTracks(track, matches);

                if (playerTracks.Count == 0)
                {
                    return null;
                }

                var avgDelta = playerTracks.Average(x => x.TimeDelta);

                if (avgDelta > 90.0)
                {
                    var normal =
                        playerTracks.FirstOrDefault(
                            x => Math.Abs(x.TimeDelta - avgDelta) < avgDelta*1.0/3.0);

                    if (normal != null)
                    {
                        return normal;
                    }
                }
                else
                {
                    var minDelta = playerTracks.Min(x => x.TimeDelta);
                    // minDelta comes from these same values, so at least one element compares
                    // equal.
                    var playerTrack = playerTracks.FirstOrDefault(x => x.TimeDelta == minDelta);

                    if (playerTrack != null)
                    {
                        return playerTrack;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                // The caught exception is not attached, so callers see only this message.
                throw new Exception("Obtaining trackId failed");
            }
        }

        /// <summary>
        /// Group 3 is taken as the artist and group 4 as the title. A duration not in m:ss form
        /// makes ParseExact throw and fails the whole search.
        /// </summary>
        private List<VpleerTrack> ParseTracks(ITrack track, MatchCollection matches)
        {
            var tracks = new List<VpleerTrack>();

            foreach (Match match in matches)
            {
                var artistName = match.Groups[3].ToString();
                var trackName = match.Groups[4].ToString();
                var playerDuration = TimeSpan.ParseExact(match.Groups[5].ToString(), @"m\:ss",
                                                         System.Globalization.CultureInfo.InvariantCulture);
                // For example, 3:45 against a 4:00 track gives 15 seconds.
                var timeDelta = Math.Abs((playerDuration - track.Duration).TotalSeconds);

                var trackArtistName = track.ArtistName;
                var trackTrackName = track.TrackName;
                // The track's values are normalized into local copies, so the ITrack is unchanged,
                // while the kept result stores the normalized artist and title.
                NormalizeStrings(ref trackArtistName, ref trackTrackName, ref artistName, ref trackName);
                

                if (string.Compare(artistName, trackArtistName, true) == 0
                    && string.Compare(trackName, trackTrackName, true) == 0)
                {
                    // The second comma-separated argument is taken as the URL; Substring(2,
                    // Length-3) drops two leading characters and one trailing one, so " '/a/b'" (7
                    // characters) becomes /a/b.
                    var jsParams = match.Groups[2].ToString().Split(',');

                    var url = jsParams[1].Substring(2, jsParams[1].Length - 3);
                    // Removes every "amp;", turning an HTML-encoded &amp; into &.
                    url = url.Replace("amp;", "");

                    // Any URL without "http" anywhere in it gets the site root prefixed.
                    if (!url.Contains("http"))
                    {
                        url = string.Format("http://vpleer.ru{0}", url);    
                    }


                    var playerTrack = new VpleerTrack
                        {
                            Artist = artistName,
                            TrackName = trackName,
                            Duration = playerDuration,
                            TimeDelta = timeDelta,
                            Url = url
                        };
                    tracks.Add(playerTrack);
                }
            }

            return tracks;
        }

        /// <summary>
        /// Removes every occurrence of each listed string, including spaces, from all four values;
        /// "AC/DC" becomes ACDC and "Ac Dc" becomes AcDc, which then compare equal ignoring case.
        /// </summary>
        private static void NormalizeStrings(ref string trackArtistName, ref string trackTrackName, ref string artist,
                                             ref string trackName)
        {
            var charsForDeletions = new List<string>();
            charsForDeletions.Add("'");
            charsForDeletions.Add("/");
            charsForDeletions.Add("\\");
            charsForDeletions.Add("-");
            charsForDeletions.Add("!");
            charsForDeletions.Add("?");
            charsForDeletions.Add(@" ");

            foreach (var @char in charsForDeletions)
            {
                trackArtistName = trackArtistName.Replace(@char, string.Empty);
                trackTrackName = trackTrackName.Replace(@char, string.Empty);
                artist = artist.Replace(@char, string.Empty);
                trackName = trackName.Replace(@char, string.Empty);
            }
        }


        /// <summary>
        /// Rank is 0.3 times one minus the relative duration error; a 3:45 result for a 4:00 track
        /// gives 0.3*(1-15/240) = 0.28125. Rank turns negative once the error exceeds the track's
        /// length, and a zero track duration yields infinity or NaN rather than throwing.
        /// </summary>
        private void FillContentInfo(VpleerTrack vpleerTrack, ITrack track)
        {
            var rank = 0.3*(1.0 - Math.Abs(vpleerTrack.Duration.TotalSeconds - track.Duration.TotalSeconds)/ track.Duration.TotalSeconds);

            var info = new ContentInfo
            {
                PlaybackUrl = CheckForRedirection(vpleerTrack.Url),
                Bitrate = 192*1024,
                Duration = vpleerTrack.Duration,
                ProviderId = "vk.com",
                Rank = rank,
                Size = 3*1024*1024,
                Track = track
            };

            contentInfos.Add(info);
        }

        /// <summary>
        /// Replaces any failure, including timeouts and non-200 responses, with a generic exception
        /// that drops the cause, but returns null rather than throwing when nothing matched.
        /// </summary>
        private VpleerTrack ObtainTrackUrl(ITrack track)
        {
            try
            {
                var keyWord = BuildKeywordByTrack(track);

                var cookieCollection = PrepareCookies(keyWord);

                var url = string.Format(MobileSearchUrlTemplate, keyWord);

                var content = GetPage(url, cookieCollection);

                var result = ObtainTrackId(content, track);

                return result;
            }
            catch (Exception)
            {
                throw new Exception("Obtaining trackId failed");
            }
        }

        /// <summary>
        /// Neither part is escaped; the text goes into the URL as-is for WebRequest.Create to
        /// parse.
        /// </summary>
        private string BuildKeywordByTrack(ITrack track)
        {
            return track.ArtistName + " " + track.TrackName;
        }

        /// <summary>
        /// Only 302 Found is followed, recursively using the Location header, and other statuses
        /// such as 301 return the URL unchanged. This method sets no hop limit or timeout, and
        /// error statuses throw from GetResponse.
        /// </summary>
        private string CheckForRedirection(string url)
        {
           
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.AllowAutoRedirect = false;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.Found)
                {
                    return CheckForRedirection(response.Headers[HttpResponseHeader.Location]);
                }
            }
            return url;

        }
    }
}
