/*
 * Computes and publishes the time left on an expiration-type license key, and supplies two
 * info-panel models. Every license update re-checks the stored key, and the result switches a
 * one-second timer on or off. While running, that timer recomputes the remaining time from the
 * stored activation date. The two panel models set their translated text and record one statistics
 * event when constructed.
 */
using System;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class UnlimitedTracksExpirationTimerViewModel : UiSyncedViewModel
    {
        private TimeSpan _timeToWait;

        private Tools.DelegateCommand _upgradeCommand;

        private Contexts.IApplicationContext _applicationContext;

        private Licensing.ILicenseChecker _licenseChecker;

        private System.Timers.Timer _updateViewTimer;

        /// <summary>
        /// Starts false, so if the constructor finds no timed key, the setter returns early and
        /// never calls StopTimer on a timer that does not exist.
        /// </summary>
        private bool _isTimerEnabled;

        public UnlimitedTracksExpirationTimerViewModel(Contexts.IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;
            _licenseChecker = _applicationContext.PaidFeaturesContext.LicenseChecker;
            _licenseChecker.LicenseUpdated += OnLicenseUpdated;

            // Evaluated once here as well as on each LicenseUpdated, so a valid timed key already
            // present at construction starts the countdown at once.
            UpdateIsTimerEnabled();
        }

        public bool IsTimerEnabled
        {
            get { return _isTimerEnabled; }
            private set
            {
                // Start and stop run only when the flag actually changes, so StopTimer is only
                // reached after StartTimer has created the timer.
                if (_isTimerEnabled == value)
                {
                    return;
                }

                _isTimerEnabled = value;
                if (_isTimerEnabled)
                {
                    StartTimer();
                }
                else
                {
                    StopTimer();
                }

                NotifyPropertyChanged("IsTimerEnabled");
            }
        }

        /// <summary>
        /// Disables the timer and drops the reference, so the next true transition builds a fresh
        /// timer.
        /// </summary>
        private void StopTimer()
        {
            _updateViewTimer.Enabled = false;
            _updateViewTimer = null;
        }

        private void StartTimer()
        {
            _updateViewTimer = new System.Timers.Timer(1000);
            _updateViewTimer.Elapsed += UpdateTimeToWait;

            // Fills TimeToWait before the first tick, so the view does not show a stale or zero
            // value for the first second.
            UpdateTimeToWait();

            _updateViewTimer.Enabled = true;
        }

        public TimeSpan TimeToWait
        {
            get { return _timeToWait; }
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

        public System.Windows.Input.ICommand UpgradeCommand
        {
            get
            {
                // Built on first access and reused, so bindings that read the property repeatedly
                // share one command.
                if (_upgradeCommand == null)
                {
                    _upgradeCommand = new Tools.DelegateCommand(UpgradeCommandExecute);
                }

                return _upgradeCommand;
            }
        }

        private void UpgradeCommandExecute()
        {
            // Posted asynchronously to the main dispatcher, so the command returns immediately and
            // the unlock request runs later on that dispatcher's thread.
            _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(new Action(() =>
            {
                _applicationContext.PaidFeaturesContext.TracksUnlimitedFeature.RequestUnlock();
            }));
        }

        private void UpdateTimeToWait(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            UpdateTimeToWait();
        }

        private void UpdateTimeToWait()
        {
            // With no activation date recorded, TimeToWait keeps its previous value.
            var date = _applicationContext.GlobalContext.SystemSettings.KeyActivationDate;
            if (date.HasValue)
            {
                // Gives a 24-hour window from activation: activated at 10:00 and now 20:30 gives
                // 13:30 left. Past the window the value becomes negative and keeps decreasing
                // every tick.
                var timeLeft = date.Value + TimeSpan.FromHours(24) - DateTime.Now;

                TimeToWait = timeLeft;
            }
        }

        private void OnLicenseUpdated(object sender, EventArgs e)
        {
            UpdateIsTimerEnabled();
        }

        private void UpdateIsTimerEnabled()
        {
            var key = _applicationContext.GlobalContext.SystemSettings.PaidFeaturesLicenseKey;
            var licenseChecker = _applicationContext.PaidFeaturesContext.LicenseChecker;

            bool isTimerEnabled = false;
            // The timer runs only for a non-empty key that the checker reports as an expiration
            // key, while the license is valid. Any other combination stops it.
            if (!string.IsNullOrEmpty(key) && licenseChecker.IsExpirationKey(key) && licenseChecker.IsLicenseValid)
            {
                isTimerEnabled = true;
            }
            
            IsTimerEnabled = isTimerEnabled;
        }
    }

    public class UnlimitedTracksHugeAlbumViewModel : BuyTracksUnlimitedInfoBaseViewModel
    {
        public UnlimitedTracksHugeAlbumViewModel(Contexts.IApplicationContext applicationContext)
            : base(applicationContext)
        {
            // Only this panel sets IsHugeAlbum. The time-expired panel leaves it at the base
            // class's value.
            IsHugeAlbum = true;
            FirstLine = LanguageManager.TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoFirstLineHugeAlbum").ToString();
            SecondLine = LanguageManager.TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoSecondLineHugeAlbum").ToString();

            // Runs in the constructor, so one event is recorded for each instance created.
            CollectUnlimitedTrackHugeAlbumShownEvent();
        }

        private void CollectUnlimitedTrackHugeAlbumShownEvent()
        {
            _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.UnlimitedTracksHugeAlbumShown);
        }
    }

    public class UnlimitedTracksTimeExpirationViewModel : BuyTracksUnlimitedInfoBaseViewModel
    {
        public UnlimitedTracksTimeExpirationViewModel(Contexts.IApplicationContext applicationContext)
            : base(applicationContext)
        {
            FirstLine = LanguageManager.TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoFirstLineTimeExpired").ToString();
            SecondLine = LanguageManager.TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoSecondLineTimeExpired").ToString();

            // As with the huge-album panel, one event is recorded for each instance created.
            CollectUnlimitedTracksTimeExpirationShownEvent();
        }

        private void CollectUnlimitedTracksTimeExpirationShownEvent()
        {
            _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.UnlimitedTracksTimeExpirationShown);
        }
    }
}
