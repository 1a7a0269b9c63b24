/*
 * Fills the limit-reached dialog with how many tracks were requested and how long the user must
 * wait. It keeps the wait text current by listening for TimeToWait changes on the shared download
 * limiter. When the limiter reports no wait left, the dialog closes itself with the Close result
 * and sets IsTimerExpired, so the caller can tell a lapsed timer from a user dismissal.
 * Construction also records a statistics event with the track count and the current wait.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.LanguageManager;
using VALMEBEX.Player.UI.Licensing;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class BuyTracksUnlimitedInfoViewModel : BuyTracksUnlimitedInfoBaseViewModel
    {
        #region Fields
        private int _tracksCount;
        private TimeSpanToStringBaseConverter _timeSpanToStringBaseConverter;
        private TracksDownloadLimiter _tracksDownloadLimiter;
        #endregion

        #region Constructor

        public BuyTracksUnlimitedInfoViewModel(IApplicationContext applicationContext, int tracksCount)
            : base(applicationContext)
        {
            _tracksCount = tracksCount;
            _timeSpanToStringBaseConverter = new TimeSpanToStringBaseConverter();
            _tracksDownloadLimiter = applicationContext.PaidFeaturesContext.TracksDownloadLimiter;
            _tracksDownloadLimiter.PropertyChanged += OnTracksDownloadLimiterPropertyChanged;

            
            FirstLine = TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoFirstLine").ToString();

            // Sets both lines and IsTimerExpired before the view is first shown.
            UpdateTimeToWait();

            CollectTracksUnlimitedLimitReachedEvent();
        }

        #endregion

        #region Methods
        private void UpdateTimeToWait()
        {
            // The wait is asked of the limiter for this specific track count.
            TimeSpan waitTime = _tracksDownloadLimiter.GetHowMuchShouldIWait(_tracksCount);
            string timeToWaitString =
                _timeSpanToStringBaseConverter.Convert(waitTime, typeof(string), ":", CultureInfo.InvariantCulture).ToString();
            // A single track uses a text without a count. Any other count, such as 5, is formatted
            // into the plural text's placeholder. Both branches use the same second-line text with
            // the wait string.
            if (_tracksCount == 1)
            {
                FirstLine = TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoFirstLineTrack").ToString();
                SecondLine = string.Format(
                    TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoSecondLine").ToString(),
                    timeToWaitString);
            }
            else
            {
                FirstLine = string.Format(
                    TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoFirstLineTracks").ToString(),
                    _tracksCount);
                SecondLine = string.Format(
                    TranslationManager.Instance.Translate("lblBuyTracksUnlimitedInfoSecondLine").ToString(),
                    timeToWaitString);
            }

            // A zero wait means the limit no longer applies. IsTimerExpired is set before
            // CloseCommandExecute so it already holds true when the Result change closes the
            // window and the caller reads it.
            if (waitTime == TimeSpan.Zero)
            {
                IsTimerExpired = true;
                CloseCommandExecute();
                return;
            }

            IsTimerExpired = false;
        }


        private void OnTracksDownloadLimiterPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only TimeToWait changes trigger a recomputation; the limiter's other properties are
            // ignored.
            if (args.PropertyName.Equals("TimeToWait"))
            {
                UpdateTimeToWait();
            }
        }

        #endregion

        #region Statistics
        /// <summary>
        /// Sends a payload of the form tracks=N&amp;wait=T, where T is the limiter's TimeToWait in
        /// ticks. For example, 3 tracks and a 90-second wait give tracks=3&amp;wait=900000000.
        /// </summary>
        private void CollectTracksUnlimitedLimitReachedEvent()
        {
            StringBuilder arg = new StringBuilder();
            arg.Append("tracks=");
            arg.Append(_tracksCount);
            arg.Append("&wait=");
            arg.Append(_tracksDownloadLimiter.TimeToWait.Ticks);
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.TracksUnlimitedLimitReached, arg.ToString());
        }
        #endregion
    }
}
