/*
 * Combines the states of many downloads into four flags that a WPF view can bind to. Each download
 * reports its transitions through RegisterDownloadState. That method moves one unit between two
 * counters under a lock and then derives IsDownloading, IsPaused, IsPausing and IsCancellation
 * from the counts. NotifyPauseAll, NotifyResumeAll and NotifyCancelAll raise the bulk events only
 * when the current flags allow the request. The downloads then handle those events and report
 * their new states back, and only those reports clear IsPausing and IsCancellation.
 */
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.UI.Tools
{
    public class DownloadStateController : INotifyPropertyChanged
    {
        #region Nested Types

        /// <summary>
        /// States a single download reports. Idle is counted in neither counter, so a transition to
        /// or from Idle changes only one count.
        /// </summary>
        public enum DownloadState
        { 
           Dowloading,
           Idle,
           Paused
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set by a pause-all request and cleared only when nothing is downloading and at least one
        /// download is Paused.
        /// </summary>
        private bool _isPausing;
        private bool _isPaused;
        private bool _isDownloading;
        /// <summary>
        /// Set by a cancel-all request and cleared only when both counters reach zero.
        /// </summary>
        private bool _isCancellation;

        /// <summary>
        /// Changed only inside RegisterDownloadState while the lock is held.
        /// </summary>
        private int _downloadingCount;
        private int _pausedCount;

        /// <summary>
        /// Serializes RegisterDownloadState so the two counters and the flags derived from them
        /// change together if downloads report concurrently.
        /// </summary>
        private object _lockRegisterState;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region .ctor

        public DownloadStateController()
        {
            _lockRegisterState = new object();
        }

        #endregion

        #region Events

        public event GenericEventHandler PauseAll;
        public event GenericEventHandler ResumeAll;
        public event GenericEventHandler CancelAll;

        #endregion

        #region Properties

        /// <summary>
        /// All four setters are private and skip the notification when the value is unchanged, so
        /// bindings see only real transitions.
        /// </summary>
        public bool IsPausing
        {
            get
            {
                return _isPausing;
            }

            private set       
            {
                if (_isPausing == value)
                {
                    return;
                }

                _isPausing = value;
                NotifyPropertyChanged("IsPausing");
            }
        }

        public bool IsPaused
        {
            get 
            {
                return _isPaused;
            }

            private set
            {
                if (_isPaused == value)
                {
                    return;
                }

                _isPaused = value;
                NotifyPropertyChanged("IsPaused");
            }
        }

        public bool IsDownloading
        {
            get 
            {
                return _isDownloading;
            }

            private set 
            {
                if (_isDownloading == value)
                {
                    return;
                }

                _isDownloading = value;
                NotifyPropertyChanged("IsDownloading");
            }
        }

        public bool IsCancellation
        {
            get
            {
                return _isCancellation;
            }

            private set
            {
                if (_isCancellation == value)
                {
                    return;
                }

                _isCancellation = value;
                NotifyPropertyChanged("IsCancellation");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Does nothing unless some download is active. IsPausing is set before PauseAll is raised,
        /// so the view shows the pending pause while downloads switch over.
        /// </summary>
        public void NotifyPauseAll()
        {
            if (!IsDownloading)
            {
                return;
            }

            IsPausing = true;
            EventsHelper.Raise(PauseAll);
        }

        /// <summary>
        /// IsPaused is true only when nothing is downloading and something is paused, so resuming
        /// is offered only in that state.
        /// </summary>
        public void NotifyResumeAll()
        {
            if (!IsPaused)
            {
                return;
            }

            EventsHelper.Raise(ResumeAll);
        }

        /// <summary>
        /// Allowed while anything is downloading or paused. IsCancellation then stays true until
        /// every download has reported Idle.
        /// </summary>
        public void NotifyCancelAll()
        {
            if (!IsDownloading && !IsPaused)
            {
                return;
            }

            IsCancellation = true;
            EventsHelper.Raise(CancelAll);
        }

        /// <summary>
        /// Each call describes one download's previous and new state, so each counter moves by at
        /// most one. Example: Dowloading to Paused with counts 1 and 0 gives 0 and 1, which selects
        /// the paused branch.
        /// </summary>
        public void RegisterDownloadState(DownloadState oldState, DownloadState newState)
        {
            lock (_lockRegisterState)
            {
                // The new state is counted before the old one is removed. An undefined newState
                // throws before any counter changes.
                switch (newState)
                {
                    case DownloadState.Dowloading:
                        {
                            _downloadingCount++;
                        }
                        break;
                    case DownloadState.Paused:
                        {
                            _pausedCount++;
                        }
                        break;
                    case DownloadState.Idle:
                        {
                            // do nothing
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("newState");
                }
                
                // Removes the download from the counter of its previous state. Idle was never
                // counted, so it needs no change.
                switch (oldState)
                {
                    case DownloadState.Dowloading:
                        {
                            _downloadingCount--;
                        }
                        break;
                    case DownloadState.Paused:
                        {
                            _pausedCount--;
                        }
                        break;
                    case DownloadState.Idle:
                        {
                            // do nothing
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("oldState");
                }

                // Downloading takes precedence: with 2 downloading and 3 paused, the flags show
                // downloading and not paused.
                if (_downloadingCount > 0)
                {
                    IsDownloading = true;
                    IsPaused = false;
                    return;
                }
                else if (_pausedCount > 0)
                {
                    // Reached only when nothing is downloading but something is paused; a pending
                    // pause-all completes here.
                    IsPausing = false;
                    IsPaused = true;
                    IsDownloading = false;
                    return;
                }
                else
                {
                    // Every download is idle, so a pending cancel-all is complete. IsPausing is
                    // left as it was.
                    IsDownloading = false;
                    IsCancellation = false;
                    IsPaused = false;
                    return;
                }              
            }
        }
        #endregion
    }
}
