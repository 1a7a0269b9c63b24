/*
 * Limits free track downloads by keeping one shared remaining-wait span instead of per-track
 * timers: each download adds 300 s, capped at 900 s, and a one-second timer counts it back down.
 * The free slot count is always derived from that span as 3 minus the started 300-second blocks.
 * Every change is saved with the current time to the system settings, so a restart resumes with
 * the wait reduced by the time the player was closed. All changes to the wait run on the main
 * dispatcher, which serializes checks and updates.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows.Threading;
using VALMEBEX.Clock;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.Licensing
{
    public class TracksDownloadLimiter : INotifyPropertyChanged
    {
        #region Fields

        private IGlobalContext _globalContext;

        private Timer _timer;

        private int _tracksAvailableCount;
        /// <summary>
        /// Total remaining wait for all used slots together, kept between zero and 900 s; the slot
        /// count is derived from it, never stored on its own.
        /// </summary>
        private TimeSpan _timeToWait;

        /// <summary>
        /// These initializers may use constants declared further down because constants are fixed
        /// at compile time.
        /// </summary>
        private static readonly TimeSpan TrackReleaseTimeout = new TimeSpan(0, 0, TrackReleaseSeconds);
        private static readonly TimeSpan UpdateTimerInterval = new TimeSpan(0, 0, 0, 0, UpdateTimerIntervalMilliseconds);
        private static readonly TimeSpan AllTracksReleassTimeout = new TimeSpan(0, 0, AllTracksReleassSeconds);

        #endregion //Fields

        #region Constructors

        public TracksDownloadLimiter(IGlobalContext globalContext)
        {
            _globalContext = globalContext;

            // Elapsed fires every second on a pool thread; the timer only runs while TimeToWait is
            // positive.
            _timer = new Timer(UpdateTimerIntervalMilliseconds);
            _timer.Elapsed += OnTimerElapsed;

            // Restores the saved wait minus the time since it was saved; e.g. 600 s saved and 250
            // s elapsed leave 350 s, while 700 s elapsed gives zero rather than a negative span.
            TimeSpan parkedTime = DeltaClock.Instance.GetCurrentDateTime().DateTime -
                                  _globalContext.SystemSettings.TracksAvailableLastUpdateTime;
            if (parkedTime >= _globalContext.SystemSettings.TracksAvailableTimeToWait)
            {
                TimeToWait = TimeSpan.Zero;
            }
            else
            {
                // Kept within the three slots' 900 s, as every change is, also when the saved
                // time lies ahead of now.
                TimeSpan restored = _globalContext.SystemSettings.TracksAvailableTimeToWait - parkedTime;
                TimeToWait = restored < AllTracksReleassTimeout ? restored : AllTracksReleassTimeout;
            }

            // Saves the restored value with the current time, derives the slot count and starts
            // the timer if any wait remains.
            ApplyTimeToWaitChange();
        }

        #endregion //Constructors

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion //Events

        #region Public Constants

        public const int TracksAvailableDefault = 3;
        public const int AllTracksReleassSeconds = 900;

        private const int TrackReleaseSeconds = 300;
        private const int UpdateTimerIntervalMilliseconds = 1000;

        #endregion //Public Constants

        #region Public Properties

        public int TracksAvailableCount
        {
            get
            {
                return _tracksAvailableCount;
            }
            set
            {
                if (_tracksAvailableCount == value)
                {
                    return;
                }

                _tracksAvailableCount = value;

                NotifyPropertyChanged("TracksAvailableCount");
            }
        }

        public TimeSpan TimeToWait
        {
            get
            {
                return _timeToWait;
            }
            set
            {
                if (_timeToWait == value)
                {
                    return;
                }

                _timeToWait = value;

                NotifyPropertyChanged("TimeToWait");
            }
        }

        #endregion //Public Properties

        #region Public Methods

        public bool AddNewTrackDownload()
        {
            bool result = false;

            // Checking and incrementing run as one dispatcher operation, so two callers cannot
            // both take the last free slot. The nested CanAddNewTrack call runs inline, because
            // Dispatcher.Invoke on its own thread executes directly.
            OnMainThread(() =>
            {
                if (!CanAddNewTrack())
                {
                    return;
                }

                // From zero, one download makes the wait 300 s, which parks one slot and leaves 2
                // free.
                IncrementTimeToWait(TrackReleaseTimeout);

                result = true;
            });

            return result;
        }

        public void ReleaseTrack()
        {
            OnMainThread(() =>
            {
                // Gives back one slot's 300 s at once, floored at zero; e.g. 420 s drops to 120 s,
                // and the free count rises from 1 to 2.
                DecrementTimeToWait(TrackReleaseTimeout);
            });
        }

        public bool CanAddNewTrack()
        {
            bool result = false;

            OnMainThread(() =>
            {
                result = TracksAvailableCount != 0;
            });

            return result;
        }

        /// <summary>
        /// Returns how long until at least tracksCount slots are free: MaxValue when more than the
        /// three slots are asked for, zero when none are asked for or enough are already free.
        /// </summary>
        public TimeSpan GetHowMuchShouldIWait(int tracksCount)
        {
            if (tracksCount > TracksAvailableDefault)
            {
                return TimeSpan.MaxValue;
            }

            if (tracksCount <= 0)
            {
                return TimeSpan.Zero;
            }

            TimeSpan timeToWait = TimeSpan.Zero;
            OnMainThread(() =>
            {
                int weWantToAddTracks = TracksAvailableDefault - tracksCount;
                // The wait may remain at up to 300 s for each slot that need not be free; e.g. for
                // 2 tracks with 700 s left, delta is 300 s and the answer is 400 s, after which
                // 300 s parks one slot and leaves 2.
                TimeSpan delta = new TimeSpan(0, 0, 0, TrackReleaseSeconds * weWantToAddTracks);

                if (delta > TimeToWait)
                {
                    return;
                }

                timeToWait = TimeToWait - delta;
            });

            return timeToWait;
        }

        #endregion //Public Methods

        #region Event Handlers

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The one-second decrement is posted rather than run on the pool thread, keeping every
            // TimeToWait change on the dispatcher.
            _globalContext.MainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                DecrementTimeToWait(UpdateTimerInterval);
            }));
        }

        #endregion //Event Handlers

        #region Private Methods

        private void IncrementTimeToWait(TimeSpan inc)
        {
            // The cap keeps the wait at three slots' worth; e.g. 800 s plus 300 s becomes 900 s,
            // not 1100 s.
            if (TimeToWait + inc < AllTracksReleassTimeout)
            {
                TimeToWait += inc;
            }
            else
            {
                TimeToWait = AllTracksReleassTimeout;
            }

            ApplyTimeToWaitChange();
        }

        private void DecrementTimeToWait(TimeSpan dec)
        {
            // Ticks and releases never push the wait below zero; a 1 s tick at 0.5 s left ends at
            // zero.
            if (dec < TimeToWait)
            {
                TimeToWait -= dec;
            }
            else
            {
                TimeToWait = TimeSpan.Zero;
            }

            ApplyTimeToWaitChange();
        }

        /// <summary>
        /// Saving runs first, so the stored time and wait always match the value the count and
        /// timer are derived from.
        /// </summary>
        private void ApplyTimeToWaitChange()
        {
            UpdateSystemSettings();
            UpdateTracksAvailableCount();
            UpdateTimerState();
        }

        private void UpdateSystemSettings()
        {
            DeltaClockDateTime current = DeltaClock.Instance.GetCurrentDateTime();
            _globalContext.SystemSettings.SetTracksAvailableInfo(current.DateTime, TimeToWait);
        }

        private void UpdateTracksAvailableCount()
        {
            // Any started 300-second block parks a whole slot: 420 s gives ceil(1.4) = 2 parked
            // and 1 free, and 0 s gives 3 free.
            int parked = (int)Math.Ceiling(TimeToWait.TotalSeconds / TrackReleaseSeconds);
            TracksAvailableCount = TracksAvailableDefault - parked;
        }

        private void UpdateTimerState()
        {
            if (TimeToWait > TimeSpan.Zero)
            {
                if (!_timer.Enabled)
                {
                    _timer.Start();
                }
            }
            else if (_timer.Enabled)
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// Runs the action on the main dispatcher's thread and waits for it; on that thread it runs
        /// at once, as Dispatcher.Invoke does.
        /// </summary>
        private void OnMainThread(Action action)
        {
            _globalContext.MainDispatcher.Sync(action);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        #endregion //Private Methods
    }
}
