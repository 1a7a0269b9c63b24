/*
 * Reports the combined state of all downloads and lets the user pause, resume or cancel them. Two
 * sources feed it: property changes from the download manager update progress, transferred and
 * total size, speed and time left, while property changes from the download state controller
 * update IsWorking, IsEnabled and IsPaused through UpdateState. A shared lock keeps these two
 * paths from interleaving, and manager updates are dropped while IsEnabled is false. The
 * speed-limit list supplies labels whose first entry means no limit, and IsSpeedLimited follows
 * whichever entry is current.
 */
using System;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using MyDownloader.Core;
using System.Windows.Controls;
using VALMEBEX.Player.UI.Settings;


namespace VALMEBEX.Player.UI.ViewModels
{
    public class DownloadsViewModel : UiSyncedViewModel
    {
        #region Private Fields

        private double _downloadsProgress;
        private Boolean _isPaused;
        private Boolean _isEnabled;
        private long _transfered;
        private double _downloadSize;
        private double _speed;
        private String _left;
        private Boolean _isWorking;

        private readonly IDownloadManager _downloadManager;
        private readonly DownloadStateController _downloadStateController;

        private SpeedLimit _currentSpeedLimit;
        private Boolean _isSpeedLimited;

        /// <summary>
        /// Guards the manager handler and UpdateState so a state refresh and a figure update never
        /// run at the same time.
        /// </summary>
        private Object _lockState;

        /// <summary>
        /// Fixed choices shown to the user; entries are compared by reference, and index 0 is the
        /// one treated as unlimited.
        /// </summary>
        private ObservableCollection<SpeedLimit> _speedLimits = new ObservableCollection<SpeedLimit>()
        {
            new SpeedLimit(){Limit = "Unlimited speed"},
            new SpeedLimit(){Limit = "4 Mbps"},
            new SpeedLimit(){Limit = "2 Mbps"},
            new SpeedLimit(){Limit = "1 Mbps"},
            new SpeedLimit(){Limit = "700 Kbps"},
            new SpeedLimit(){Limit = "400 Kbps"},
            new SpeedLimit(){Limit = "200 Kbps"},
            new SpeedLimit(){Limit = "100 Kbps"},
            new SpeedLimit(){Limit = "50 Kbps"},
        };

        #endregion

        #region Public Properties

        public Boolean IsWorking
        {
            get { return _isWorking; }
            set
            {
                if (value != _isWorking)
                {
                    _isWorking = value;
                    NotifyPropertyChanged("IsWorking");
                }
            }
        }

        public String Left
        {
            get
            {
                return _left;
            }
            set
            {
                if (_left == value) { return; }
                _left = value;
                NotifyPropertyChanged("Left");
            }
        }

        /// <summary>
        /// The manager's Progress times 100, set back to 0 by UpdateState when nothing is
        /// downloading or paused.
        /// </summary>
        public double DownloadsProgress
        {
            get { return _downloadsProgress; }
            private set
            {
                if (_downloadsProgress == value) { return; }
                _downloadsProgress = value;
                NotifyPropertyChanged("DownloadsProgress");
            }
        }

        /// <summary>
        /// The manager's Transfered value divided by 1024 twice with integer division, so 5,500,000
        /// gives 5.
        /// </summary>
        public long Transfered
        {
            get { return _transfered; }
            set
            {
                if (_transfered == value) { return; }
                _transfered = value;
                NotifyPropertyChanged("Transfered");
            }
        }

        /// <summary>
        /// Unlike Transfered, this keeps the fraction, so 5,500,000 gives about 5.25.
        /// </summary>
        public double DownloadSize
        {
            get { return _downloadSize; }
            set
            {
                if (_downloadSize == value) { return; }
                _downloadSize = value;
                NotifyPropertyChanged("DownloadSize");
            }
        }

        /// <summary>
        /// The manager's Rate multiplied by 8 and rounded to a whole number, so 1250.4 gives 10003.
        /// </summary>
        public double Speed
        {
            get { return _speed; }
            set
            {
                if (_speed == value) { return; }
                _speed = value;
                NotifyPropertyChanged("Speed");
            }
        }

        public Boolean IsPaused
        {
            get { return _isPaused; }
            private set
            {
                if (_isPaused == value) { return; }
                _isPaused = value;
                NotifyPropertyChanged("IsPaused");
            }
        }

        /// <summary>
        /// False while nothing is downloading or paused and while the controller is cancelling or
        /// pausing; both commands and all manager updates are ignored while it is false.
        /// </summary>
        public Boolean IsEnabled
        {
            get
            { 
                return _isEnabled; 
            }
            private set
            {
                if (_isEnabled == value) { return; }
                _isEnabled = value;
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public ObservableCollection<SpeedLimit> SpeedLimits
        {
            get
            {
                return _speedLimits;
            }
            private set
            {
                if (_speedLimits == value) return;
                _speedLimits = value;
                NotifyPropertyChanged("SpeedLimits");
            }
        }

        public SpeedLimit CurrentSpeedLimit
        {
            get { return _currentSpeedLimit; }
            set
            {
                if (_currentSpeedLimit == value) { return; }
                _currentSpeedLimit = value;
                NotifyPropertyChanged("CurrentSpeedLimit");
            }
        }

        public Boolean IsSpeedLimited
        {
            get { return _isSpeedLimited; }
            private set
            {
                if (_isSpeedLimited == value) { return; }
                _isSpeedLimited = value;
                NotifyPropertyChanged("IsSpeedLimited");
            }
        }

        #endregion

        #region Commands Properties

        public ICommand PauseDownloadsCommand { get; private set; }

        public ICommand CancelDownloadsCommand { get; private set; }

        #endregion

        #region Constructor
        
        public DownloadsViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }
            if (applicationContext.DownloadContext.DownloadManager == null)
            {
                throw new NullReferenceException("applicationContext.DownloadContext.DownloadManager");
            }
            if (applicationContext.DownloadContext.DownloadStateController == null)
            {
                throw new NullReferenceException("applicationContext.DownloadContext.DownloadManagerGlobalMediator");
            }
            _lockState = new Object();
            _downloadManager = applicationContext.DownloadContext.DownloadManager;
            _downloadManager.PropertyChanged += OnDownloadManagerPropertyChanged;
            _downloadStateController = applicationContext.DownloadContext.DownloadStateController;
            _downloadStateController.PropertyChanged += OnDownloadStateControllerPropertyChanged;
            _downloadsProgress = 0;
            _isPaused = false;

            // Both CanExecute methods return true, so the command never disables its button; the
            // gate is the IsEnabled check inside each Execute.
            PauseDownloadsCommand = new DelegateCommand(PauseDownloadsCommandExecute, PauseDownloadsCommandCanExecute);
            CancelDownloadsCommand = new DelegateCommand(CancelDownloadsCommandExecute, CancelDownloadsCommandCanExecute);
            // The default limit is set before OnPropertyChanged is attached, so IsSpeedLimited
            // keeps its initial false, which matches the unlimited first entry.
            CurrentSpeedLimit = SpeedLimits[0];
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// SpeedLimit defines no Equals of its own, so this is a reference comparison: any list
        /// entry other than the first marks the speed as limited.
        /// </summary>
        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentSpeedLimit")
            {
                IsSpeedLimited = !Equals(CurrentSpeedLimit, SpeedLimits[0]);
            }
        }


        #endregion

        #region Commands

        /// <summary>
        /// UpdateState runs first so IsEnabled reflects the controller at the moment of the click.
        /// The same command toggles: a paused controller is resumed, and anything else is paused.
        /// </summary>
        private void PauseDownloadsCommandExecute()
        {
            UpdateState();
            if (!IsEnabled) { return; }
            if (_downloadStateController.IsPaused)
            {
                _downloadStateController.NotifyResumeAll();
            }
            else
            {
                _downloadStateController.NotifyPauseAll();
            }
        }

        private Boolean PauseDownloadsCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Cancels every download through the controller, after the same refresh and IsEnabled
        /// check as pausing.
        /// </summary>
        private void CancelDownloadsCommandExecute()
        {
            UpdateState();
            if (!IsEnabled) { return; }
            _downloadStateController.NotifyCancelAll();
        }

        private Boolean CancelDownloadsCommandCanExecute()
        {
            return true;
        }

        #endregion

        #region Handlers

        private void OnDownloadManagerPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            lock (_lockState)
            {
                // While pausing, cancelling or idle, manager updates are dropped, so the figures
                // keep their last values until work resumes.
                if (!IsEnabled)
                {
                    return;
                }
                if (e.PropertyName == "Progress")
                {
                    DownloadsProgress = _downloadManager.Progress * 100;
                }
                else if (e.PropertyName == "Transfered")
                {
                    Transfered = _downloadManager.Transfered / 1024 / 1024;
                }
                else if (e.PropertyName == "TotalDownloadSize")
                {
                    DownloadSize = (double)_downloadManager.TotalDownloadSize / 1024 / 1024;
                }
                else if (e.PropertyName == "Rate")
                {
                    Speed = Math.Round(_downloadManager.Rate * 8, 0);
                }
                else if (e.PropertyName == "Left")
                {

                    // TimeSpan.MaxValue is shown as an empty string; otherwise the whole minutes
                    // and the seconds component are printed, so 1 hour 2 minutes 7 seconds gives
                    // "62 min 7 sec".
                    if (_downloadManager.Left != TimeSpan.MaxValue)
                    {
                        Left = String.Format("{0} min {1:%s} sec", (int)_downloadManager.Left.TotalMinutes, _downloadManager.Left);
                    }
                    else
                    {
                        Left = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Any controller property change, whatever its name, triggers a full state refresh.
        /// </summary>
        private void OnDownloadStateControllerPropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            UpdateState();
        }

        /// <summary>
        /// Derives the view state from the controller under the lock. Downloading or paused counts
        /// as working, and commands are enabled unless a cancel or pause is in progress; when
        /// neither holds, everything is reset, including progress to 0. Example: IsPaused true and
        /// IsPausing false give IsWorking, IsEnabled and IsPaused all true, so the next pause
        /// command resumes.
        /// </summary>
        private void UpdateState()
        {
            lock (_lockState)
            {
                if (_downloadStateController.IsDownloading || _downloadStateController.IsPaused)
                {
                    IsWorking = true;
                    IsEnabled = !_downloadStateController.IsCancellation && !_downloadStateController.IsPausing;
                    IsPaused = _downloadStateController.IsPaused;
                }
                else
                {
                    IsWorking = false;
                    IsEnabled = false;
                    IsPaused = false;
                    DownloadsProgress = 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Holds only a display label; nothing in this class turns the text into a rate.
        /// </summary>
        public class SpeedLimit
        {
            public string Limit { get; set; }
        }
        
    }
}
