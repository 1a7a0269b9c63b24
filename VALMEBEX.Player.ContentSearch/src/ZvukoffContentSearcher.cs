/*
 * Finds a playback URL for a track by scraping a mobile music site with three HTTP requests. The
 * first loads the search page only to collect its cookies. The second runs a track search whose
 * HTML gives the first track id. The third is a download lookup whose JSON gives the URL. Start
 * runs these steps on a thread-pool task, wraps the URL in one ContentInfo and reports it through
 * Completed; an exception during the search is reported through ErrorOccured instead. _thisLock
 * guards the _isSearching flag, and contentInfos is replaced at every Start.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;
using System.Net;
using System.IO;

namespace VALMEBEX.Player.ContentSearch
{
    public class ZvukoffContentSearcher : IContentSearcher
    {
        private const string MobileSearchUrlTemplate = "http://m.zaycev.net/mobile/tracks/search/?query_search={0}&place=&order=&tag=&utf8=true&page=1&items=9";
        private const string MobileSearchRootTemplate = "http://m.zaycev.net/search.html?query_search={0}&utf8=true";
        /// <summary>
        /// Chosen once per process by the static constructor and shared by every instance and every
        /// request.
        /// </summary>
        private static string _userAgent;
        /// <summary>
        /// Set by the background task itself, not by Start, and cleared before either notification
        /// is raised.
        /// </summary>
        private bool _isSearching;

        static ZvukoffContentSearcher()
        {
            _userAgent = UserAgents.GetRandomUserAgentsMobile();
        }

        public void Start(ITrack track)
        {
            // Throws while a previous search is still flagged as running; otherwise returns at
            // once and the search continues on the pool thread.
            lock (_thisLock)
            {
                if (_isSearching)
                {
                    throw new InvalidOperationException("Cannot start new search because previous one hasn't completed yet");
                }

                // A new list for each search, so Completed listeners of an earlier search keep the
                // list they were given.
                contentInfos = new List<IContentInfo>();
                // TaskScheduler.Default is the thread pool; this StartNew overload hands the track
                // to StartInternal as its object state.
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

        private void NotifyOnCompleted(ITrack track)
        {
            Completed.Raise(this, track, contentInfos);
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
            ErrorOccured.Raise(this, exception, track);
        }

        /// <summary>
        /// Only the cookies of this response are used; the body is read and discarded.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
           
            // создание веб-запроса
            var request = (HttpWebRequest) WebRequest.Create(string.Format(MobileSearchRootTemplate, keyword));
            request.UserAgent = _userAgent;
            // With a CookieContainer on the request, HttpWebResponse.Cookies holds the cookies the
            // response set; without one, it would be empty.
            request.CookieContainer = new CookieContainer();

            using (var response = (HttpWebResponse) request.GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                stream.ReadToEnd();
                return response.Cookies;
            }
        }

        private List<IContentInfo> contentInfos = new List<IContentInfo>();
        private object _thisLock = new object();

        /// <summary>
        /// The flag is cleared before NotifyOnCompleted, so a Completed handler may call Start
        /// again without getting InvalidOperationException.
        /// </summary>
        private void StartInternal(object state)
        {
            var track = state as ITrack;

            try
            { 
                lock (_thisLock)
                {
                    _isSearching = true;
                }

                var url = ObtainTrackUrl(track);
                FillContentInfo(url, track);

                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnCompleted(track);
                
            }
            catch (Exception x)
            {
                // Cleared on failure too, so the searcher can start again after an error.
                lock (_thisLock)
                {
                    _isSearching = false;
                }
                NotifyOnError(x, track);
            }
            
        }

        /// <summary>
        /// Returns the whole response body; a null cookie collection sends the request with no
        /// cookie container. An HTTP error status surfaces as a WebException from GetResponse.
        /// </summary>
        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string result = null;

            var request = (HttpWebRequest) WebRequest.Create(url);
            request.UserAgent = _userAgent;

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

        private string ObtainTrackId(string searchPageContent)
        {
            // The lazy group stops at the first closing quote, so for <li data-trackid="123"> the
            // id is "123"; only the first such item in the page is used.
            var match = Regex.Match(searchPageContent, @"<li data-trackid=""(.+?)""", RegexOptions.Singleline);

            if (match.Success)
            {
                return match.Groups[1].ToString();                
            }

            // StartInternal catches this and reports it through ErrorOccured.
            throw new Exception("Obtaining trackId failed");
        }

        private string ObtainTrackUrl(string trackId, CookieCollection cookieCollection)
        {
            var content = GetPage(@"http://m.zaycev.net/download/url?id=" + trackId, cookieCollection);

            var match = Regex.Match(content, @"""url"":""http://(.+?)""", RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return match.Groups[1].ToString();
            }

            throw new Exception("Obtaining track url failed");
        }

        private void FillContentInfo(string url, ITrack track)
        {
            var info = new ContentInfo
            {
                PlaybackUrl = @"http://" + url,
                Bitrate = 192*1024,
                Duration = TimeSpan.FromSeconds(100),
                ProviderId = @"vk.com",
                Rank = 1.0,
                Size = 3*1024*1024,
                Track = track
            };

            contentInfos.Add(info);
        }

        /// <summary>
        /// The cookies from the first request are sent with both later requests.
        /// </summary>
        private string ObtainTrackUrl(ITrack track)
        {
            var keyWord = BuildKeywordByTrack(track);

            var cookieCollection = PrepareCookies(keyWord);

            var url = string.Format(MobileSearchUrlTemplate, keyWord);

            var content = GetPage(url, cookieCollection);

            var trackId = ObtainTrackId(content);

            return ObtainTrackUrl(trackId, cookieCollection);
        }

        private string BuildKeywordByTrack(ITrack track)
        {
            // For artist "A" and track "B" the keyword is "A B".
            return track.ArtistName + " " + track.TrackName;
        }
    }
}
