/*
 * Shows the free-download allowance from the shared TracksDownloadLimiter. It gives how many
 * tracks are left, how long until more, a progress value for that wait, and whether the user has a
 * valid license. The constructor subscribes to the limiter's and the license checker's
 * notifications and then pulls every value once, so the view starts in step. After that, each
 * limiter change refreshes only the properties tied to it. UpgradeCommand asks the
 * unlimited-tracks feature to unlock.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// Tracks available model for view.
    /// </summary>
    public class TracksAvailableViewModel : UiSyncedViewModel
    {
        public TracksAvailableViewModel(IApplicationContext applicationContext) 
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;
            _tracksDownloadLimiter = applicationContext.PaidFeaturesContext.TracksDownloadLimiter;

            _tracksDownloadLimiter.PropertyChanged += OnTracksDownloadLimiterPropertyChanged;
            _applicationContext.PaidFeaturesContext.LicenseChecker.LicenseUpdated += OnLicenseUpdated;

            // Initial pull of every value; later updates come from the handlers.
            UpdateProgress();
            UpdateTracksAvailableCount();
            UpdateTimeToWait();
            UpdateIsWaiting();
            CheckLicenseStatus();
        }

        /// <summary>
        /// Progress value to animate.
        /// </summary>
        public double Progress
        {
            get
            {
                return _progress;
            }

            private set
            {
                if (_progress == value)
                {
                    return;
                }

                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Tracks available for download count.
        /// </summary>
        public int TracksAvailableCount
        {
            get
            {
                return _tracksAvailableCount;
            }

            private set
            {
                if (_tracksAvailableCount == value)
                {
                    return;
                }

                _tracksAvailableCount = value;
                // IsWaiting is recomputed on every count change. It is true whenever the count
                // differs from TracksDownloadLimiter.TracksAvailableDefault.
                IsWaiting = _tracksAvailableCount != TracksDownloadLimiter.TracksAvailableDefault;
                NotifyPropertyChanged("TracksAvailableCount");
            }
        }

        /// <summary>
        /// Time to wait untill to reset available tracks for download count.
        /// </summary>
        public TimeSpan TimeToWait
        {
            get
            {
                return _timeToWait;
            }

            private set
            {
                if (_timeToWait == value)
                {
                    return;
                }

                _timeToWait = value;
                NotifyPropertyChanged("TimeToWait");
            }
        }

        /// <summary>
        /// Waiting state flag.
        /// </summary>
        public bool IsWaiting
        {
            get
            {
                return _isWaiting;
            }

            private set
            {
                if (_isWaiting == value)
                {
                    return;
                }

                _isWaiting = value;
                NotifyPropertyChanged("IsWaiting");
            }
        }

        /// <summary>
        /// Specify whether user's license is valid.
        /// </summary>
        public bool IsLicenseValid
        {
            get
            {
                return _isLicenseValid;
            }
            private set
            {
                if (_isLicenseValid == value)
                {
                    return;
                }

                _isLicenseValid = value;
                NotifyPropertyChanged("IsLicenseValid");
            }
        }

        /// <summary>
        /// Unlocks more tracks for download.
        /// </summary>
        public ICommand UpgradeCommand
        {
            get
            {
                if (_upgradeCommand == null)
                {
                    _upgradeCommand = new DelegateCommand(UpgradeCommandExecute);
                }

                return _upgradeCommand;
            }
        }

        /// <summary>
        /// Unlocks tracks limit.
        /// </summary>
        private void UpgradeCommandExecute()
        {
            // RequestUnlock is queued on the UI dispatcher instead of running inside the command
            // call, so it runs after the current command handling returns.
            _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(new Action(() =>
            {
                _applicationContext.PaidFeaturesContext.TracksUnlimitedFeature.RequestUnlock();
            }));
        }

        /// <summary>
        /// Handles the changing of properties of TracksDownloadLimiter.
        /// </summary>
        /// <param name="sender"> Object that triggered the event. </param>
        /// <param name="args"> PropertyChanged event args. </param>
        private void OnTracksDownloadLimiterPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A count change refreshes the count and, through its setter, IsWaiting. A TimeToWait
            // change refreshes both the wait and its progress value.
            if (args.PropertyName.Equals("TracksAvailableCount"))
            {
                UpdateTracksAvailableCount();
            }
            else if (args.PropertyName.Equals("TimeToWait"))
            {
                UpdateProgress();
                UpdateTimeToWait();
            }
        }

        /// <summary>
        /// Check license status to update UI.
        /// </summary>
        /// <param name="sender"> Object that triggered the event. </param>
        /// <param name="args"> Event args. </param>
        private void OnLicenseUpdated(object sender, EventArgs args)
        {
            CheckLicenseStatus();
        }

        /// <summary>
        /// Updates Progress.
        /// </summary>
        private void UpdateProgress()
        {
            // Progress falls linearly as the remaining wait grows. A wait of 900 s gives 0, a wait
            // of 300 s gives 100 * (1 - 300 / 900) ≈ 66.7, and a wait of 0 s gives 100. A wait
            // longer than 900 s gives a negative value.
            Progress = 100.0 * (1 - _tracksDownloadLimiter.TimeToWait.TotalSeconds / TracksDownloadLimiter.AllTracksReleassSeconds);
        }

        /// <summary>
        /// Updates TracksAvailableCount.
        /// </summary>
        private void UpdateTracksAvailableCount()
        {
            TracksAvailableCount = _tracksDownloadLimiter.TracksAvailableCount;
        }

        /// <summary>
        /// Updates TimeToWait.
        /// </summary>
        private void UpdateTimeToWait()
        {
            TimeToWait = _tracksDownloadLimiter.TimeToWait;
        }

        /// <summary>
        /// Updates IsWaiting.
        /// </summary>
        private void UpdateIsWaiting()
        {
            // Same rule as in the TracksAvailableCount setter. It is needed at start because that
            // setter returns early when the count equals the field's initial 0.
            IsWaiting = _tracksAvailableCount != TracksDownloadLimiter.TracksAvailableDefault;
        }

        /// <summary>
        /// Update license status.
        /// </summary>
        private void CheckLicenseStatus()
        {
            // Read from the license checker at start and on every LicenseUpdated event.
            IsLicenseValid = _applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid;
        }

        /// <summary>
        /// Default available tracks count.
        /// </summary>
        public static readonly string TracksAvailableDefault = TracksDownloadLimiter.TracksAvailableDefault.ToString();

        private double _progress;

        private int _tracksAvailableCount;

        private TimeSpan _timeToWait;

        private bool _isWaiting;

        private bool _isLicenseValid;

        private ICommand _upgradeCommand;

        private IApplicationContext _applicationContext;

        private TracksDownloadLimiter _tracksDownloadLimiter;
    }
}
