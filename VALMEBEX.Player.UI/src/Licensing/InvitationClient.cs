/*
 * Fetches a personal invitation link and an invitation-accepted flag from a web service by plain
 * HTTP GET, without blocking the caller. Each public call starts a background task that builds a
 * query URL from the service base and the escaped inviter id, reads the whole response body, then
 * marshals the result to the dispatcher thread captured at construction. There, the matching
 * property is set and its events fire. Failures take the same route and surface as ErrorOccurred.
 * Exceptions thrown by listeners are swallowed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VALMEBEX.Player.UI.Licensing
{
    public class InvitationClient : INotifyPropertyChanged
    {
        #region Fields

        private static string GeneratorUrlTemplate = "{0}/generate.php?inviter_id={1}";
        private static string CheckerUrlTemplate = "{0}/check.php?inviter_id={1}";

        /// <summary>
        /// Bounds the wait for the response itself in milliseconds (10 s); ResponseDataTimeout
        /// bounds each read of the body (15 s); both are applied in ProcessRequest.
        /// </summary>
        private static int ResponseTimeout = 10000;
        private static int ResponseDataTimeout = 15000;

        /// <summary>
        /// Stays null until the first status check succeeds, so listeners can tell "not yet known"
        /// from false.
        /// </summary>
        private bool? _isInvitationAccepted;
        private string _invitationLink;
        private string _serviceUrl;
        
        /// <summary>
        /// Captured from the constructing thread; every property assignment and every ErrorOccurred
        /// raise is routed to this dispatcher's thread, so the client must be created on the UI
        /// thread.
        /// </summary>
        private Dispatcher _mainDispatcher;

        #endregion //Fields

        #region Constructors

        public InvitationClient(string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ArgumentNullException("serviceUrl");
            }

            // Trailing slashes are dropped because the URL templates add their own '/' after the
            // base, so "x/" and "x" produce the same request.
            _serviceUrl = serviceUrl.TrimEnd('/');
            _mainDispatcher = Dispatcher.CurrentDispatcher;
        }

        #endregion //Constructors

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangedEventHandler PropertyUpdated;
        public event ErrorEventHandler ErrorOccurred;

        #endregion //Events

        #region Public Methods

        /// <summary>
        /// Returns at once; the result arrives later through InvitationLink and its events, or
        /// through ErrorOccurred. Overlapping calls are not ordered, so whichever response is
        /// posted last wins.
        /// </summary>
        public void UpdateInvitationLink(string inviterId)
        {
            Task.Factory.StartNew(() => UpdateInvitationLinkSync(inviterId));
        }

        public void UpdateIsInvitationAccepted(string inviterId)
        {
            Task.Factory.StartNew(() => UpdateIsInvitationAcceptedSync(inviterId));
        }

        #endregion //Public Methods

        #region Public Properties

        public string InvitationLink
        {
            get
            {
                return _invitationLink;
            }
            // PropertyChanged fires only when the value differs, while PropertyUpdated fires on
            // every assignment, so its listeners learn that a request completed even when the
            // server returned the same link again.
            private set
            {
                if (_invitationLink != value)
                {
                    _invitationLink = value;
                    NotifyPropertyChanged("InvitationLink");
                }
                NotifyPropertyUpdated("InvitationLink");
            }
        }

        public bool? IsInvitationAccepted
        {
            get
            {
                return _isInvitationAccepted;
            }
            private set
            {
                if (_isInvitationAccepted != value)
                {
                    _isInvitationAccepted = value;
                    NotifyPropertyChanged("IsInvitationAccepted");
                }
                NotifyPropertyUpdated("IsInvitationAccepted");
            }
        }
        
        #endregion //Public Properties

        #region Private Methods

        private void UpdateInvitationLinkSync(string inviterId)
        {
            try
            {
                string invitationLink = ObtainLink(inviterId);

                ProcessSuccess(() =>
                {
                    InvitationLink = invitationLink;
                });
            }
            catch (Exception exception)
            {
                // Any failure ends up here, including a WebException from a timeout or a
                // non-success HTTP status, and an ArgumentNullException from escaping a null
                // inviterId.
                ProcessError(exception);
            }
        }

        private void UpdateIsInvitationAcceptedSync(string inviterId)
        {
            try
            {
                // The body counts as accepted when it contains "true" in any letter case, e.g.
                // "True\n"; any other body, including an empty one, gives false.
                bool isAccepted = ObtainInvitationStatus(inviterId).ToLowerInvariant().Contains("true");

                ProcessSuccess(() =>
                {
                    IsInvitationAccepted = isAccepted;
                });
            }
            catch (Exception exception)
            {
                ProcessError(exception);
            }
        }

        private string ObtainLink(string inviterId)
        {
            string link = BuildGeneratorLink(inviterId);

            return ProcessRequest(link);
        }

        private string ObtainInvitationStatus(string inviterId)
        {
            string link = BuildCheckerLink(inviterId);

            return ProcessRequest(link);
        }

        private string BuildGeneratorLink(string inviterId)
        {
            // The id is percent-escaped so spaces or '&' cannot break the query string; "a b"
            // becomes "a%20b".
            return string.Format(GeneratorUrlTemplate, _serviceUrl, Uri.EscapeDataString(inviterId));
        }

        private string BuildCheckerLink(string inviterId)
        {
            return string.Format(CheckerUrlTemplate, _serviceUrl, Uri.EscapeDataString(inviterId));
        }

        private string ProcessRequest(string url)
        {
            string result;
    
            var request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = ResponseTimeout;
            request.ReadWriteTimeout = ResponseDataTimeout;

            // GetResponse throws on non-success status codes, so only a successful body reaches
            // the caller, returned whole as text without parsing.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }

        private void ProcessSuccess(Action action)
        {
            // When called from the worker task, the method re-posts itself to the dispatcher
            // thread and returns, and the second pass runs the action there. BeginInvoke does not
            // wait, so the worker task ends before listeners run.
            if (Thread.CurrentThread != _mainDispatcher.Thread)
            {
                _mainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ProcessSuccess(action);
                }));
                return;
            }

            // Exceptions from property-change handlers are discarded so they do not propagate out
            // of the posted dispatcher callback.
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirrors ProcessSuccess: errors are raised on the dispatcher thread, and exceptions from
        /// ErrorOccurred handlers are discarded.
        /// </summary>
        private void ProcessError(Exception exception)
        {
            if (Thread.CurrentThread != _mainDispatcher.Thread)
            {
                _mainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ProcessError(exception);
                }));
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

        private void NotifyPropertyUpdated(string propertyName)
        {
            // Copying the delegate first keeps the call valid even if the last handler
            // unsubscribes between the null check and the invoke.
            var handler = PropertyUpdated;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            var handler = ErrorOccurred;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(exception));
            }
        }

        #endregion //Private Methods
    }
}
