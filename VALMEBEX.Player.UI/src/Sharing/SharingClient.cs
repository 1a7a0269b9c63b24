/*
 * Produces a shareable link for a track by asking the sharing service's get_url.php page to
 * generate one from the track's metadata, a video id and a cover image URL. UpdateSharingLink
 * starts a task. When no video id is supplied, that task starts a YoutubeContentSearcher and
 * blocks on an auto-reset wait handle. It resumes when one of the searcher's Completed,
 * ErrorOccured or Cancelled handlers records the outcome and signals. The service's response text
 * becomes SharingLink, assigned on the dispatcher thread captured in the constructor, and failures
 * are reported through ErrorOccurred on that same thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VALMEBEX.Player.YoutubeContentSearcher;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.UI.Sharing
{
    public class SharingClient : INotifyPropertyChanged
    {
        /// <summary>
        /// Placeholder 0 is the trimmed service URL. Placeholders 1 to 7 are the escaped artist,
        /// track, album, year, duration in seconds, video id and cover URL.
        /// </summary>
        private const string GeneratorUrlTemplate = "{0}/get_url.php?artist_name={1}&track_name={2}&album_name={3}&album_year={4}&duration={5}&video_id={6}&cover_url={7}";
        /// <summary>
        /// Milliseconds allowed for the response to start; ResponseDataTimeout bounds each read of
        /// the body.
        /// </summary>
        private const int ResponseTimeout = 10000;
        private const int ResponseDataTimeout = 15000;

        private string _sharingLink;
        private string _serviceUrl;
        /// <summary>
        /// Set from the caller's argument and, when that is empty, overwritten by the searcher's
        /// Completed handler before the wait ends.
        /// </summary>
        private string _videoId;
        private Dispatcher _mainDispatcher;
        /// <summary>
        /// Set by the searcher's error and cancel handlers, and by its Completed handler when no
        /// entry came back, and read after the wait; reset at the start of each update.
        /// </summary>
        private bool _errorGettingLink;        
        private string DefaultAlbumCoverUrl = "http://www.player-site.example/share/defaultAlbumCoverImage.png";
        private YoutubeContentSearcher.YoutubeContentSearcher _youtubeContentSearcher;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and the handle closes again for the next
        /// search.
        /// </summary>
        private EventWaitHandle _videoIdExist;
        private readonly object _updateLock = new object();

        /// <summary>
        /// Construct this on the thread that should receive SharingLink changes and errors, because
        /// that thread's dispatcher is captured here.
        /// </summary>
        public SharingClient(string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ArgumentNullException("serviceUrl");
            }

            // The template adds its own slash, so a service URL ending in a slash still yields a
            // single slash before get_url.php.
            _serviceUrl = serviceUrl.TrimEnd('/');
            _mainDispatcher = Dispatcher.CurrentDispatcher;
            _videoIdExist = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        /// <summary>
        /// Returns at once; the result arrives later as a SharingLink assignment or an
        /// ErrorOccurred event. The started task puts the video id into the field it reads; tasks
        /// of calls made before the last one ends run one after another.
        /// </summary>
        public void UpdateSharingLink(Track track, string videoId = null)
        {
            Task updateLinkTask = new Task(() =>
            {
                lock (_updateLock)
                {
                    UpdateSharingLinkSync(track, videoId);
                }
            });
            updateLinkTask.Start();            
        }        

        private void UpdateSharingLinkSync(Track track, string videoId)
        {
            try
            {
                _videoId = videoId;
                _errorGettingLink = false;
                var newLink = ObtainLink(track);
                
                // The assignment raises PropertyUpdated even when the link text is unchanged, so
                // listeners hear of every successful request.
                ProcessSuccess(() =>
                {
                    SharingLink = newLink;
                });
            }
            catch (Exception exception)
            {
                ProcessError(exception);
            }
        }

        private string ObtainLink(Track track)
        {
            // Without a video id, a search supplies one. This task blocks, with no timeout, until
            // a handler sets the handle.
            if (string.IsNullOrEmpty(_videoId))
            {
                YoutubeContentSearchContext searchContext = YoutubeContentSearchContext.CreateDefault(new AudioOnlyModeChangeNullNotifier());
                _youtubeContentSearcher = new YoutubeContentSearcher.YoutubeContentSearcher(searchContext);

                // Handlers are attached before Start. Whichever one runs detaches all three and
                // then sets the handle.
                _youtubeContentSearcher.Completed += OnYoutubeContentSearcherCompleted;
                _youtubeContentSearcher.ErrorOccured += OnYoutubeContentSearcherErrorOccured;
                _youtubeContentSearcher.Cancelled += OnYoutubeContentSearcherCancelled;

                _youtubeContentSearcher.Start(track.NativeTrack);

                _videoIdExist.WaitOne();
            }

            // Set by the error or cancel handler, or when no entry came back. The exception thrown
            // here is caught in UpdateSharingLinkSync and reported through ProcessError.
            if (_errorGettingLink)
            {
                throw new Exception("Error occured, while getting link...");
            }

            var generatorLink = BuildGeneratorLink(track.NativeTrack, _videoId, track.Album.LargeCoverUrl);

            return ProcessRequest(generatorLink);
        }

       

        /// <summary>
        /// A missing year becomes 0, a missing album becomes an empty string, and a missing cover
        /// URL falls back to the default image. Every value is percent-escaped, so "Rock &amp;
        /// Roll" is sent as Rock%20%26%20Roll. Duration is sent as total seconds in the current
        /// culture, so 3 min 25.5 s gives 205.5.
        /// </summary>
        private string BuildGeneratorLink(ITrack track, string videoId, string albumCoverUrl)
        {
            string year = "0";
            string album = string.Empty;
            if (track.AlbumYear.HasValue)
                year = track.AlbumYear.Value.ToString();
            if (!string.IsNullOrEmpty(track.AlbumName))
                album = track.AlbumName;
            string coverUrl = DefaultAlbumCoverUrl;
            if (!string.IsNullOrEmpty(albumCoverUrl))
                coverUrl = albumCoverUrl;


            return string.Format(GeneratorUrlTemplate,
                _serviceUrl,
                Uri.EscapeDataString(track.ArtistName),
                Uri.EscapeDataString(track.TrackName),
                Uri.EscapeDataString(album),
                Uri.EscapeDataString(year),
                Uri.EscapeDataString(track.Duration.TotalSeconds.ToString()),
                Uri.EscapeDataString(videoId),
                Uri.EscapeDataString(coverUrl));
        }

        /// <summary>
        /// Set is called last, after the handler has written _videoId or _errorGettingLink, so the
        /// waiting task reads the outcome once it resumes.
        /// </summary>
        private void DeattachFromYoutubeContentSearcher()
        {
            _youtubeContentSearcher.Completed -= OnYoutubeContentSearcherCompleted;
            _youtubeContentSearcher.ErrorOccured -= OnYoutubeContentSearcherErrorOccured;
            _youtubeContentSearcher.Cancelled -= OnYoutubeContentSearcherCancelled;
            _videoIdExist.Set();
        }

        /// <summary>
        /// Takes the first entry of the first search result and removes "/watch?v=" from its URL,
        /// leaving the bare video id. No result or no entry counts as an error.
        /// </summary>
        private void OnYoutubeContentSearcherCompleted(IContentSearcher contentSearcher, ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            var firstYoutubeContentInfo = contentInfos.FirstOrDefault() as YoutubeContentInfo;
            if (firstYoutubeContentInfo == null || firstYoutubeContentInfo.YoutubeEntries.Length == 0)
                _errorGettingLink = true;
            else
                _videoId = firstYoutubeContentInfo.YoutubeEntries[0].Url.Replace("/watch?v=", string.Empty);
            DeattachFromYoutubeContentSearcher();
        }

        private void OnYoutubeContentSearcherErrorOccured(IContentSearcher contentSearcher, Exception exception, ITrack track)
        {
            _errorGettingLink = true;
            ProcessError(exception);

            DeattachFromYoutubeContentSearcher();
        }

        private void OnYoutubeContentSearcherCancelled(object sender, EventArgs e)
        {
            _errorGettingLink = true;
            DeattachFromYoutubeContentSearcher();
        }

        /// <summary>
        /// Network failures and HTTP error statuses throw from GetResponse. The exception reaches
        /// UpdateSharingLinkSync and is reported through ErrorOccurred.
        /// </summary>
        private string ProcessRequest(string url)
        {
            string result;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "GET";
            webRequest.Timeout = ResponseTimeout;
            webRequest.ReadWriteTimeout = ResponseDataTimeout;
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// When called off the dispatcher thread, it re-posts itself there and returns. On that
        /// thread it runs the action and discards its exceptions, including those thrown by
        /// PropertyChanged listeners.
        /// </summary>
        private void ProcessSuccess(Action action)
        {
            if (Thread.CurrentThread != _mainDispatcher.Thread)
            {
                _mainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ProcessSuccess(action)));
                return;
            }
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same marshalling as ProcessSuccess, so ErrorOccurred handlers run on the
        /// dispatcher thread and their exceptions are discarded.
        /// </summary>
        private void ProcessError(Exception exception)
        {
            if (Thread.CurrentThread != _mainDispatcher.Thread)
            {
                _mainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ProcessError(exception)));
                return;
            }
            try
            {
                NotifyErrorOccurred(exception);
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on every successful link assignment; PropertyChanged fires only when the text
        /// differs.
        /// </summary>
        public event PropertyChangedEventHandler PropertyUpdated;

        /// <summary>
        /// Handlers receive the original exception wrapped in ErrorEventArgs.
        /// </summary>
        public event ErrorEventHandler ErrorOccurred;

        public string SharingLink
        {
            get
            {
                return _sharingLink;
            }
            private set
            {
                if (_sharingLink != value)
                {
                    _sharingLink = value;
                    NotifyPropertyChanged("SharingLink");
                }
                NotifyPropertyUpdated("SharingLink");
            }
        }

        private void NotifyPropertyUpdated(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyUpdated;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            ErrorEventHandler handler = ErrorOccurred;

            if (handler != null)
            {
                handler(this, new ErrorEventArgs(exception));
            }
        }
    }
}
