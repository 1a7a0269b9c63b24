/*
 * Checks a web server in the background for a newer program version and the address to download it
 * from, and exposes the result as bindable properties. CheckForUpdates marks the checker busy and
 * starts a task. That task compares a version string fetched from one URL with the caller's
 * version, then fetches the download link from a second URL. Completed is raised from the task
 * after every run, with ErrorOccurred before it if the sequence throws. Both handlers clear
 * IsChecking, so property notifications from a check also arrive on the task's thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;
using System.ComponentModel;

namespace VALMEBEX.Player.UI.Tools
{
    public class ProgramUpdateChecker : INotifyPropertyChanged            
    {
        #region Fields

        private bool _isChecking;
        private bool _hasUpdate;
        private string _updateLink;
        private Version _currentVersion;
        private CultureInfo _culture;
        
        #endregion

        #region Constants
        
        /// <summary>
        /// The response body from this endpoint is parsed with Version.TryParse.
        /// </summary>
        private const string UpdateRequestString = "https://www.player-site.example/Update";
        private const string UpdateLinkUrl = "https://www.player-site.example/UpdateLink";
        /// <summary>
        /// Used in the constructor and whenever the link endpoint returns nothing, so UpdateLink is
        /// never null or empty.
        /// </summary>
        private const string DefaultUpdateLink = "https://www.player-site.example/";

        #endregion

        #region .ctor

        public ProgramUpdateChecker()
        {
            IsChecking = false;
            HasUpdate = false;
            _currentVersion = new Version();
            _updateLink = DefaultUpdateLink;
        }

        #endregion        
        
        #region Public Properties

        public bool IsChecking
        {
            get
            {
                return _isChecking;
            }
            set
            {
                if (_isChecking == value)
                {
                    return;
                }

                _isChecking = value;
                NotifyPropertyChanged("IsChecking");
            }
        }

        public bool HasUpdate
        {
            get
            {
                return _hasUpdate;
            }
            set
            {
                if (_hasUpdate == value)
                {
                    return;
                }

                _hasUpdate = value;
                NotifyPropertyChanged("HasUpdate");
            }
        }

        public string UpdateLink
        {
            get
            {
                return _updateLink;
            }
            set
            {
                if (_updateLink == value)
                {
                    return;
                }

                _updateLink = value;
                NotifyPropertyChanged("UpdateLink");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A call made while a check is running is ignored, together with its version argument.
        /// HasUpdate is not reset here, so once it is true it stays true for later checks.
        /// </summary>
        public void CheckForUpdates(Version currentVersion, CultureInfo culture)
        {
            if (IsChecking)
            {
                return;
            }

            IsChecking = true;
            _currentVersion = currentVersion;
            _culture = culture;

            // The network work runs on a thread-pool task, so the caller does not wait for the
            // request timeouts.
            Task.Factory.StartNew(CheckUpdateExecute);
        }

        #endregion        

        #region Events

        public event EventHandler Completed;

        public event EventHandler ErrorOccurred;

        #endregion
        
        #region Private Methods

        /// <summary>
        /// NotifyCompleted runs after both success and failure, so a failed run raises
        /// ErrorOccurred and then Completed.
        /// </summary>
        private void CheckUpdateExecute()
        {
            try
            {
                CheckForNewVersion();
                ObtainUpdateLink();
            }
            catch (Exception)
            {
                NotifyErrorOccurred();
            }
            NotifyCompleted();
        }

        private void NotifyCompleted()
        {
            IsChecking = false;
            EventHandler eh = Completed;
            if (eh != null)
            {
                eh(this, null);
            }
        }

        private void NotifyErrorOccurred()
        {
            IsChecking = false;
            EventHandler eh = ErrorOccurred;
            if (eh != null)
            {
                eh(this, null);
            }
        }

        /// <summary>
        /// Returns the whole response body as text, or null on any failure, timeouts included,
        /// because every exception is swallowed. Callers treat null as having no value.
        /// </summary>
        private string GetRemoteValue(string destinationUri)
        {
            string result = null;
            try
            {
                HttpWebRequest request = WebRequest.Create(destinationUri) as HttpWebRequest;
                // Ten seconds for the response to start and ten seconds for each read of the body.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                // Bypasses HTTP caches so a newly published version or link is seen at once.
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        result = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        private void CheckForNewVersion()
        {
            Version remoteVersion;
            // Null or malformed text makes TryParse fail and leaves HasUpdate unchanged. Example:
            // remote 2.1 against current 2.0.5 sets HasUpdate, because Version compares major,
            // then minor, then build.
            if (Version.TryParse(GetRemoteValue(UpdateRequestString), out remoteVersion))
            {
                if (remoteVersion > this._currentVersion)
                {
                    HasUpdate = true;
                }
            }
        }

        private void ObtainUpdateLink()
        {
            try
            {
                string link = GetRemoteValue(UpdateLinkUrl);
                // Assigning through the property raises a notification only if the link differs
                // from the current one.
                UpdateLink = string.IsNullOrEmpty(link) ? DefaultUpdateLink : link;
            }
            catch (Exception)
            {
                _updateLink = DefaultUpdateLink;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
