/*
 * Drives the download of a single track through its whole life, from finding a content source to a
 * tagged file on disk. A start command either asks the shared content load controller to find
 * content infos or, when the track already has them, hands a Download to the download manager.
 * Downloader property changes then move the state flags through queued, downloading, paused,
 * finished or failed. Every command and event handler takes the same lock before touching these
 * flags. Each change of the searching, queued, downloading or paused flag reports the track's
 * aggregate state to the shared DownloadStateController, whose PauseAll, ResumeAll and CancelAll
 * events call back into the same commands. Free-tier slots are taken from the tracks download
 * limiter at start and released on every path that ends or abandons a download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using VALMEBEX.Miscellaneous;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.Views;
using VALMEBEX.Player.YoutubeContentSearcher;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using MyDownloader.Core;
using NLog;
using Application = System.Windows.Application;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// The view binds to the Is* flags, which act together as a small state machine; more than one
    /// may be true during a transition, such as IsPausing while IsDownloading is still set.
    /// </summary>
    public class TrackDownloadViewModel : UiSyncedViewModel
    {
        #region Private fields
        
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private DelegateCommand<string> _startDownloadCommand;
        private DelegateCommand _retryDownloadCommand;
        private DelegateCommand _pauseDownloadCommand;
        private DelegateCommand _stopDownloadCommand;
        private DelegateCommand _resumeDownloadCommand;
        private DelegateCommand _openFolderCommand;
        private DelegateCommand _shareCommand;
        private DelegateCommand _stopShareCommand;

        /// <summary>
        /// The active transfer; null while searching, idle, finished, or paused before a Download
        /// was created. It is cleared by DetachFromDownload, which also drops the PropertyChanged
        /// subscription.
        /// </summary>
        private Download _download;
        private readonly IDownloadManager _downloadManager;
        private bool _isDownloading;
        private bool _isPaused;
        private bool _isFinished;
        private bool _isPausing;
        private bool _isQueued;
        private bool _isSearching;
        private bool _isCancellation;
        private bool _isFinishedWithError;
        private bool _isContentUnavailable;
        private bool _canAcceptCommands;
        private bool _isShareTrackFound;
        private bool _isShareErrorOccured;
        private double _progress;
        private double _rate;
        private double _fileSize;
        private Track _track;
        private IHistoryStorage _historyStorage;
        private IContentLoadController _contentLoadController;
        private DownloadStateController _downloadStateController;
        /// <summary>
        /// The aggregate state last reported to the DownloadStateController, so each report can
        /// name both the old and the new state.
        /// </summary>
        private DownloadStateController.DownloadState _previousState;
        private string _downloadingPath;
        private IApplicationContext _applicationContext;
        /// <summary>
        /// Serializes every command and event handler, so that downloader callbacks, content load
        /// callbacks and user commands never interleave their flag updates.
        /// </summary>
        private object _stateChangingLock;
        /// <summary>
        /// Query-style "artist=...&amp;track=..." payload attached to statistics events; the values
        /// are inserted as they are, without escaping.
        /// </summary>
        private string _trackDataString;
        // Typed object, not the window, so the row loads where WPF is not.
        private object _shareTracksView;
        /// <summary>
        /// Created on the first share and reused by later shares, while a new window is built each
        /// time.
        /// </summary>
        private ShareTracksViewModel _shareTracksViewModel;

        #endregion

        #region Construction

        public TrackDownloadViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
            _track = track;
            _track.PropertyChanged += OnTrackPropertyChanged;

            _contentLoadController = applicationContext.DownloadContext.ContentLoadController;

            _downloadStateController = applicationContext.DownloadContext.DownloadStateController;
            _downloadStateController.PauseAll += OnDownloadStateControllerPauseAll;
            _downloadStateController.ResumeAll += OnDownloadStateControllerResumeAll;
            _downloadStateController.CancelAll += OnDownloadStateControllerCancelAll;
            _previousState = DownloadStateController.DownloadState.Idle;

            _downloadManager = applicationContext.DownloadContext.DownloadManager;
            _historyStorage = applicationContext.HistoryContext.HistoryStorage;
            _stateChangingLock = new object();

            // A history record means the track was downloaded before, so the view model starts out
            // finished and points at that file instead of showing an estimate.
            LocalContentInfo historyRecord = _historyStorage.Find(track.NativeTrack);
            if (historyRecord != null)
            {
                IsFinished = true;
                DownloadingFilePath = historyRecord.Path;
                _track.AppendContentInfo(new[] { historyRecord });
                FileSize = historyRecord.Size;
            }
            else
            {
                // With no record the size shown is only an estimate from duration and an average
                // bitrate; a real size replaces it once a download finishes and a history record
                // is found.
                FileSize = CalculateEstimatedSize();
            }

            _trackDataString = string.Format("artist={0}&track={1}", _track.NativeTrack.ArtistName, _track.Name);

            // Both transition flags are false here, so this sets CanAcceptCommands to true and
            // raises its change notification.
            UpdateCanAcceptCommands();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// This flag, IsQueued, IsSearching and IsPaused call RegisterMyState on every real change;
        /// the other flags only raise change notifications and do not affect the aggregate state.
        /// </summary>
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
                RegisterMyState("IsDownloading", value);
                NotifyPropertyChanged("IsDownloading");
            }
        }

        /// <summary>
        /// Unlike the other state flags this setter is public, and it goes through the same state
        /// registration.
        /// </summary>
        public bool IsQueued
        {
            get
            {
                return _isQueued;
            }
            set
            {
                if (_isQueued == value)
                {
                    return;
                }

                _isQueued = value;
                RegisterMyState("IsQueued", value);
                NotifyPropertyChanged("IsQueued");
            }
        }

        public bool IsSearching
        {
            get
            {
                return _isSearching;
            }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }
                
                _isSearching = value;
                RegisterMyState("IsSearching", value);
                NotifyPropertyChanged("IsSearching");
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
                if (value == _isPaused)
                {
                    return;
                }
                
                _isPaused = value;
                RegisterMyState("IsPaused", value);
                NotifyPropertyChanged("IsPaused");
            }
        }
        
        public bool IsFinished
        {
            get
            {
                return _isFinished;
            }
            private set
            {
                if (value == _isFinished)
                {
                    return;
                }
                
                _isFinished = value;
                NotifyPropertyChanged("IsFinished");
            }
        }
        
        public bool IsContentUnavailable
        {
            get
            {
                return _isContentUnavailable;
            }
            private set
            {
                if (_isContentUnavailable == value)
                {
                    return;
                }
                
                _isContentUnavailable = value;
                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        public bool IsFinishedWithError
        {
            get
            {
                return _isFinishedWithError;
            }
            private set
            {
                if (value == _isFinishedWithError)
                {
                    return;
                }
                
                _isFinishedWithError = value;
                NotifyPropertyChanged("IsFinishedWithError");
            }
        }

        public bool CanAcceptCommands
        {
            get
            {
                return _canAcceptCommands;
            }
            private set
            {
                if (_canAcceptCommands == value)
                {
                    return;
                }

                _canAcceptCommands = value;
                NotifyPropertyChanged("CanAcceptCommands");
            }
        }

        /// <summary>
        /// Set from the downloader's progress while it is active and reset to 0 on finish, failure,
        /// removal or stop.
        /// </summary>
        public double Progress
        {
            get
            {
                return _progress;
            }
            private set
            {
                if (value == _progress)
                {
                    return;
                }
                
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public double Rate
        {
            get
            {
                return _rate;
            }
            private set
            {
                if (value == _rate)
                {
                    return;
                }
                
                _rate = value;
                NotifyPropertyChanged("Rate");
            }
        }

        /// <summary>
        /// Set at construction (history size or estimate) and updated from the history record after
        /// a finished download; writable from outside.
        /// </summary>
        public double FileSize
        {
            get
            {
                return _fileSize;
            }
            set
            {
                if (_fileSize == value)
                {
                    return;
                }

                _fileSize = value;
                NotifyPropertyChanged("FileSize");
            }
        }

        /// <summary>
        /// The target file of the current or last download; chosen by the path provider on start,
        /// reused by retry, and replaced by the history record's path after a finish.
        /// </summary>
        public string DownloadingFilePath
        {
            get
            {
                return _downloadingPath;
            }
            private set
            {
                if (value == _downloadingPath)
                {
                    return;
                }
                
                _downloadingPath = value;
                NotifyPropertyChanged("DownloadingFilePath");
            }
        }

        public bool IsShareTrackFound
        {
            get
            {
                return _isShareTrackFound;
            }
            private set
            {
                if (_isShareTrackFound == value)
                {
                    return;
                }
                
                _isShareTrackFound = value;
                NotifyPropertyChanged("IsShareTrackFound");
            }
        }
        
        public bool IsShareErrorOccured
        {
            get
            {
                return _isShareErrorOccured;
            }
            private set
            {
                if (_isShareErrorOccured == value)
                {
                    return;
                }
                
                _isShareErrorOccured= value;
                NotifyPropertyChanged("IsShareErrorOccured");
            }
        }

        public ICommand StartDownload
        {
            get
            {
                if (_startDownloadCommand == null)
                {
                    _startDownloadCommand = new DelegateCommand<string>(StartDownloadExecute);
                }
                return _startDownloadCommand;
            }
        }

        public ICommand RetryDownload
        {
            get
            {
                if (_retryDownloadCommand == null)
                {
                    _retryDownloadCommand = new DelegateCommand(RetryDownloadExecute);
                }
                return _retryDownloadCommand;
            }
        }

        public ICommand PauseDownload
        {
            get
            {
                if (_pauseDownloadCommand == null)
                {
                    _pauseDownloadCommand = new DelegateCommand(PauseDownloadExecute);
                }
                return _pauseDownloadCommand;
            }
        }

        public ICommand StopDownload
        {
            get
            {
                if (_stopDownloadCommand == null)
                {
                    _stopDownloadCommand = new DelegateCommand(StopDownloadExecute);
                }
                return _stopDownloadCommand;
            }
        }

        public ICommand ResumeDownload
        {
            get
            {
                if (_resumeDownloadCommand == null)
                {
                    _resumeDownloadCommand = new DelegateCommand(ResumeDownloadExecute);
                }
                return _resumeDownloadCommand;
            }
        }

        public ICommand OpenFolder
        {
            get
            {
                if (_openFolderCommand == null)
                {
                    _openFolderCommand = new DelegateCommand(OpenFolderExecute);
                }
                return _openFolderCommand;
            }
        }
        
        public ICommand Share
        {
            get
            {
                if (_shareCommand == null)
                {
                    _shareCommand = new DelegateCommand(ShareExecute);
                }
                return _shareCommand;
            }
        }


        /// <summary>
        /// Returns null when there is neither a current path nor a history record for the track, or
        /// when the resulting directory does not exist on disk.
        /// </summary>
        public string GetFileFolderPathIfExist()
        {
            string filePath = DownloadingFilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                LocalContentInfo localContentInfo = _historyStorage.Find(_track.NativeTrack);
                if (localContentInfo != null)
                {
                    filePath = localContentInfo.Path;
                }
                else
                {
                    return null;
                }
            }

            filePath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(filePath))
            {
                return filePath;
            }

            return null;
        }

        /// <summary>
        /// Does nothing until a download has finished, so a partial file is never copied.
        /// </summary>
        public void CopyResultToFolder(string folder)
        {
            if (IsFinished)
            {
                TryMoveTrackToFolder(folder);
            }
        }
        
        #endregion

        #region Private properties

        /// <summary>
        /// Set while a pause request is waiting on an asynchronous step (downloader pause or search
        /// removal). It raises no notification of its own and instead recomputes CanAcceptCommands,
        /// so commands are blocked until the transition completes.
        /// </summary>
        private bool IsPausing
        {
            get
            {
                return _isPausing;
            }
            set
            {
                if (_isPausing == value)
                {
                    return;
                }

                _isPausing = value;
                UpdateCanAcceptCommands();
            }
        }

        /// <summary>
        /// Set while a stop during content search waits for the content load controller to drop the
        /// track; it blocks commands the same way IsPausing does.
        /// </summary>
        private bool IsCancellation
        {
            get
            {
                return _isCancellation;
            }
            set
            {
                if (_isCancellation == value)
                {
                    return;
                }

                _isCancellation = value;
                UpdateCanAcceptCommands();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Raised when the track leaves the search queue without a result, which follows the Remove
        /// call made by pause or stop during a search. The controller is shared by all tracks, so
        /// the reference check ignores other tracks' events, and the three handlers are detached
        /// together because only one outcome is expected per search. A pending pause ends as paused
        /// with no Download, and ResumeDownloadExecute later searches or downloads afresh.
        /// </summary>
        private void OnContentLoadControllerTrackDequeued(ITrack track)
        {
            lock (_stateChangingLock)
            {
                if (!ReferenceEquals(track, _track.NativeTrack))
                {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;
                _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();

                IsSearching = false;
                if (IsPausing)
                {
                    IsPaused = true;
                    IsPausing = false;
                }
                else if (IsCancellation)
                {
                    IsCancellation = false;
                }
            }
        }

        /// <summary>
        /// Search failed: the track is marked unavailable, and a pending pause is dropped rather
        /// than completed, since there is nothing to resume.
        /// </summary>
        private void OnContentLoadControllerTrackLoadingErrorOccurred(ITrack track, Exception exception)
        {
            lock (_stateChangingLock)
            {
                if (!ReferenceEquals(track, _track.NativeTrack))
                {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                IsSearching = false;
                IsContentUnavailable = true;

                if (IsPausing)
                {
                    IsPaused = false;
                    IsPausing = false;
                }
                else if (IsCancellation)
                {
                    IsCancellation = false;
                }
                _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();
                
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackNotAvailable, _trackDataString);
            }
        }

        /// <summary>
        /// Search finished. A null or empty result is handled like an error. Otherwise the infos
        /// are stored on the track, and a pending pause or cancellation takes priority over
        /// starting the transfer. A paused track keeps its infos so that resume can go straight to
        /// StartDownloading.
        /// </summary>
        private void OnContentLoadControllerContentInfoLoaded(ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            lock (_stateChangingLock)
            {
                if (!ReferenceEquals(track, _track.NativeTrack))
                {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                IsSearching = false;
                if (contentInfos == null || contentInfos.FirstOrDefault() == null)
                {
                    IsContentUnavailable = true;
                    if (IsPausing)
                    {
                        IsPaused = false;
                        IsPausing = false;
                    }
                    else if (IsCancellation)
                    {
                        IsCancellation = false;
                    }

                    _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();
                    _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackNotAvailable, _trackDataString);
                    return;
                }

                IsContentUnavailable = false;
                _track.AppendContentInfo(contentInfos);

                if (IsPausing)
                {
                    IsPaused = true;
                    IsPausing = false;
                    return;
                }
                if (IsCancellation)
                {
                    IsCancellation = false;
                    _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();
                    return;
                }

                StartDownloading();
            }
        }

        /// <summary>
        /// Maps downloader state changes onto the view model flags. The _download null check drops
        /// late notifications that arrive after DoStop or DetachFromDownload has let go of the
        /// transfer.
        /// </summary>
        private void OnDownloaderPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            lock (_stateChangingLock)
            {
                if (_download == null)
                {
                    return;
                }

                if (args.PropertyName == "State")
                {
                    if (_download.Downloader.State == ContentDownloaderState.Loading)
                    {
                        // The start is reported here only for a download that waited in the queue;
                        // one that started at once was already reported by StartDownloading, so
                        // each download is counted once.
                        if (IsQueued)
                        {
                            CollectDownloadStartActualEvent();
                        }
                        IsQueued = false;
                        IsDownloading = true;
                        IsPaused = false;
                        IsPausing = false;
                    }
                    else if (_download.Downloader.State == ContentDownloaderState.Paused)
                    {
                        IsPaused = true;
                        IsPausing = false;
                        IsDownloading = false;
                    }
                    else if (_download.Downloader.State == ContentDownloaderState.Cancelled)
                    {
                        // Removal by the downloader ends the download with no file and no error
                        // flag, and frees the limiter slot so another track can start.
                        _downloadManager.Remove(_download);

                        DetachFromDownload();

                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;
                        _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();
                    }
                    else if (_download.Downloader.State == ContentDownloaderState.Complete)
                    {
                        // The statistics string must be built before DetachFromDownload nulls
                        // _download, or it would hold only the plain track data without the source
                        // details.
                        string statisticsData = GetAdvancedDataString();

                        _downloadManager.Remove(_download);

                        DetachFromDownload();

                        // The path and size shown become those of the history record when one is
                        // found; otherwise the path chosen at start remains.
                        LocalContentInfo localContentInfo = _historyStorage.Find(_track.NativeTrack);
                        if (localContentInfo != null)
                        {
                            DownloadingFilePath = localContentInfo.Path;
                            _track.AppendContentInfo(new[] { localContentInfo });
                            FileSize = localContentInfo.Size;
                        }

                        IsFinished = true;
                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;
                        
                        // ID3 tags are written only after the flags settle, using whatever
                        // DownloadingFilePath holds at this point.
                        Id3TagWriter.Write(DownloadingFilePath, _track);

                        _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackOk, statisticsData);
                    }
                    else if (_download.Downloader.State == ContentDownloaderState.Error)
                    {
                        // A failure keeps IsFinishedWithError set so the view can offer
                        // RetryDownload; DoStop resets the other flags and deletes any partial
                        // file in the background.
                        string statisticsData = GetAdvancedDataString();
                        
                        IsFinishedWithError = true;
                        Progress = 0;
                        DoStop();
                        _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();

                        _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackFailed, statisticsData);
                    }
                }
                else if (args.PropertyName == "Rate")
                {
                    // Rate and progress updates that arrive after the finish are ignored, so the
                    // reset Progress of 0 stays in place.
                    if (!IsFinished)
                    {
                        Rate = _download.Downloader.Rate;
                    }
                }
                else if (args.PropertyName == "Progress")
                {
                    if (!IsFinished)
                    {
                        Progress = _download.Downloader.Progress;
                    }
                }
            }
        }

        /// <summary>
        /// Content infos added by any other code also clear the unavailable flag, so a track marked
        /// unavailable becomes downloadable again without a new search from this view model.
        /// </summary>
        private void OnTrackPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            lock (_stateChangingLock)
            {
                if (args.PropertyName == "ContentInfos")
                {
                    if (_track.ContentInfos != null && _track.ContentInfos.FirstOrDefault() != null)
                    {
                        IsContentUnavailable = false;
                    }
                }
            }
        }

        private void StartDownloadExecute(string path)
        {
            lock (_stateChangingLock)
            {
                // Any active or finished state rejects a new start, so repeated clicks or a start
                // during a transition do nothing.
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching)
                {
                    return;
                }

                // Only unlicensed users use a limiter slot. When no slot is free, the limit dialog
                // is shown synchronously on the main dispatcher, and the start continues only if
                // the license became valid while the dialog was open.
                if (!_applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid && !_applicationContext.PaidFeaturesContext.TracksDownloadLimiter.AddNewTrackDownload())
                {
                    _applicationContext.GlobalContext.MainDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send,
                        new Action(() => _applicationContext.PaidFeaturesContext.TracksLimitDialogController.ShowDialog(PaidFeaturesChecker.TriggerType.DownloadLimitHit)));
                    if (!_applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid)
                    {
                        return;
                    }
                }
                
                IsFinishedWithError = false;

                // The path argument from the command is passed to the path provider; a null or
                // empty result ends the start with nothing changed besides the cleared error flag.
                DownloadingFilePath = DownloadPathProvider.GetTrackDownloadPath(_applicationContext, _track, path);
                if (string.IsNullOrEmpty(DownloadingFilePath))
                {
                    return;
                }
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStart, _trackDataString);

                // Content infos already on the track, from an earlier search or history, skip the
                // search and go straight to the transfer.
                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    StartContentSearching();
                }
                else
                {
                    StartDownloading();
                }
            }
        }

        /// <summary>
        /// Same flow as StartDownloadExecute, but it reuses the path chosen at the first start
        /// instead of asking the path provider again, and it aborts if no path was ever set.
        /// </summary>
        private void RetryDownloadExecute()
        {
            lock (_stateChangingLock)
            {
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching)
                {
                    return;
                }
                
                IsFinishedWithError = false;
                
                if (string.IsNullOrEmpty(DownloadingFilePath))
                {
                    return;
                }
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStart, _trackDataString);
                
                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    StartContentSearching();
                }
                else
                {
                    StartDownloading();
                }
            }
        }

        private void PauseDownloadExecute()
        {
            lock (_stateChangingLock)
            {
                // The && terms bind before ||, so this returns when commands are blocked, when
                // already paused, or when nothing is searching, queued or downloading.
                if (!CanAcceptCommands || IsPaused || !IsDownloading && !IsSearching && !IsQueued)
                {
                    return;
                }

                IsPausing = true;
                
                if (IsDownloading)
                {
                    // Downloader.Pause runs on a worker thread and its errors are only logged;
                    // IsPaused becomes true later, when the downloader reports the Paused state.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _download.Downloader.Pause();
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Pause error: {0}", e.ToString());
                        }
                    });
                }
                else if (IsQueued)
                {
                    // A local copy is needed because DetachFromDownload nulls _download before the
                    // background removal runs. A queued item is dropped from the manager entirely,
                    // so a later resume builds a new Download from the stored content infos.
                    Download download = _download;
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _downloadManager.ForceRemove(download);
                        }
                        catch (Exception e)
                        {
                            _logger.Error("ForceRemove error: {0}", e.ToString());
                        }
                    });
                    DetachFromDownload();

                    IsQueued = false;
                    IsPaused = true;
                    IsPausing = false;
                }
                else if (IsSearching)
                {
                    // Removal from the search queue completes the pause asynchronously through the
                    // dequeued handler, or through the loaded handler if the results arrive first.
                    _contentLoadController.Remove(_track.NativeTrack);
                }
            }
        }

        private void ResumeDownloadExecute()
        {
            lock (_stateChangingLock)
            {
                if (!CanAcceptCommands || !IsPaused)
                {
                    return;
                }

                // A download paused mid-transfer is restarted in place, and its Working state
                // event later clears IsPaused. Without a Download object, IsPaused is cleared
                // before restarting so that the aggregate state goes through idle to downloading.
                if (_download != null)
                {
                    _download.Downloader.Start();
                }
                else
                {
                    if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                    {
                        IsPaused = false;
                        StartContentSearching();
                    }
                    else
                    {
                        IsPaused = false;
                        StartDownloading();
                    }
                }
            }
        }

        /// <summary>
        /// When the file exists Explorer is started with a "/select," argument so it opens the
        /// folder with the file highlighted; otherwise it just opens the folder. A failure to start
        /// Explorer is ignored.
        /// </summary>
        private void OpenFolderExecute()
        {
            lock (_stateChangingLock)
            {
                if (!IsFinished)
                {
                    return;
                }

                string path = Path.GetDirectoryName(DownloadingFilePath);
                if (!string.IsNullOrEmpty(path))
                {
                    if (Directory.Exists(path))
                    {
                        string file = DownloadingFilePath;
                        string dir = path;
                        if (File.Exists(file))
                        {
                            file = "\"" + file;
                            dir = "/select, " + file;
                        }
                        try
                        {
                            System.Diagnostics.Process.Start("explorer.exe", dir);
                        }
                        catch
                        {
                            return;
                        }
                    }
                }
            }
        }

        private void StopDownloadExecute()
        {
            lock (_stateChangingLock)
            {
                if (!CanAcceptCommands || !IsPaused && !IsQueued && !IsSearching && !IsDownloading)
                {
                    return;
                }

                // The statistics string is built first, because DoStop detaches _download and
                // GetAdvancedDataString would then lose the source details.
                string dataString = GetAdvancedDataString();
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackCancel, dataString);

                // Three cases are handled here. With a Download object (queued, running or paused
                // mid-transfer) it is stopped and its slot released. A pause taken before any
                // Download existed only clears the flag. A running search is cancelled through the
                // content load controller, and IsCancellation blocks commands until the dequeued
                // or loaded handler clears it.
                if (_download != null)
                {
                    DoStop();
                    _applicationContext.PaidFeaturesContext.TracksDownloadLimiter.ReleaseTrack();
                }
                else if (IsPaused)
                {
                    IsPaused = false;
                }
                else
                {
                    IsCancellation = true;
                    _contentLoadController.Remove(_track.NativeTrack);
                }
            }
        }
        
        /// <summary>
        /// ShowDialog blocks until the share window closes. The property handler closes it as soon
        /// as a sharing link appears or the view model reports IsDone, after which the view model
        /// is deinitialized.
        /// </summary>
        private void ShareExecute()
        {
            if (_shareTracksViewModel == null)
            {
                _shareTracksViewModel = new ShareTracksViewModel(_applicationContext, _track);
            }

            // The handler is added on every share while the view model is reused, so it can be
            // attached more than once.
            _shareTracksViewModel.PropertyChanged += OnShareTracksViewModelPropertyChanged;

            var shareTracksView = new ShareTracksView();
            _shareTracksView = shareTracksView;
            shareTracksView.Owner = Application.Current.MainWindow;
            shareTracksView.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            shareTracksView.DataContext = _shareTracksViewModel;

            _shareTracksViewModel.Process();
            shareTracksView.ShowDialog();

            _shareTracksViewModel.Deinitialize();
        }

        private void OnShareTracksViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SharingLink")
            {
                ShareTracksViewModel stvm = sender as ShareTracksViewModel;
                if (stvm != null)
                {
                    if (!string.IsNullOrEmpty(stvm.SharingLink))
                    {
                        ((System.Windows.Window)_shareTracksView).Close();
                    }
                }
            }

            if (e.PropertyName == "IsDone")
            {
                ShareTracksViewModel stvm = sender as ShareTracksViewModel;
                if (stvm != null)
                {
                    if (stvm.IsDone)
                    {
                        ((System.Windows.Window)_shareTracksView).Close();
                    }
                }
            }
        }

        /// <summary>
        /// The handlers are attached before Enqueue so that a result delivered during the call
        /// cannot be missed; each handler detaches all three when it runs.
        /// </summary>
        private void StartContentSearching()
        {
            IsSearching = true;
            _contentLoadController.ContentInfoLoaded += OnContentLoadControllerContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred += OnContentLoadControllerTrackLoadingErrorOccurred;
            _contentLoadController.TrackDequeued += OnContentLoadControllerTrackDequeued;
            _contentLoadController.Enqueue(_track.NativeTrack, false);
        }

        /// <summary>
        /// Callers reach this only after checking that ContentInfos has a first element, so Info is
        /// set on these paths. Add returning true is treated as queued behind other downloads, and
        /// false as started at once, which is why the actual start event is reported here only in
        /// the second case.
        /// </summary>
        private void StartDownloading()
        {
            _download = new Download { Info = _track.ContentInfos.FirstOrDefault() };
            _download.Track = _track.NativeTrack;
            if (_download.Info != null)
            {
                _download.TargetPath = DownloadingFilePath;
                if (_downloadManager.Add(_download))
                {
                    IsQueued = true;
                }
                else
                {
                    IsDownloading = true;
                    CollectDownloadStartActualEvent();
                }

                // The subscription is made after Add, so state changes are reported through
                // OnDownloaderPropertyChanged from here on.
                _download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;
            }
        }

        /// <summary>
        /// The flags are reset synchronously so the view reflects the stop at once, while the force
        /// removal, the downloader stop and the file deletion run on a worker thread with all
        /// errors swallowed. The local copy keeps the Download reachable for that task after the
        /// field is cleared.
        /// </summary>
        private void DoStop()
        {
            if (_download != null)
            {
                Download download = _download;
                DetachFromDownload();

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        _downloadManager.ForceRemove(download);
                        download.Downloader.Stop();

                        if (File.Exists(DownloadingFilePath))
                        {
                            WaitForFileAndDelete(DownloadingFilePath);
                        }
                    }
                    catch
                    { }
                });

                IsQueued = false;
                IsPaused = false;
                IsPausing = false;
                IsDownloading = false;
                Progress = 0;
            }
        }
        
        private void DetachFromDownload()
        {
            if (_download != null)
            {
                _download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;
                _download = null;
            }
        }
        
        /// <summary>
        /// Makes up to 40 attempts and sleeps 250 ms after each failure, so a file held open by the
        /// stopping downloader is retried for about 10 seconds. Once the file is gone the next
        /// check returns.
        /// </summary>
        private void WaitForFileAndDelete(string file)
        {
            int retr = 0;
            while (retr++ < 40)
            {
                try
                {
                    if (!File.Exists(file))
                    {
                        return;
                    }

                    File.Delete(DownloadingFilePath);
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Dividing by 8 turns bits into bytes. For a 180 s track: 196608 × 180 / 8 = 4,423,680.
        /// When the duration is unknown the 240 s average is used: 196608 × 240 / 8 = 5,898,240.
        /// </summary>
        private double CalculateEstimatedSize()
        {
            if (_track.Duration == TimeSpan.Zero)
            {
                return _averageDuration * _averageBitrate / 8;
            }

            return _averageBitrate * _track.Duration.TotalSeconds / 8;
        }

        /// <summary>
        /// Example: while a pause waits on the downloader, _isPausing is true, so this gives false
        /// and the bound commands refuse input until the flag is cleared.
        /// </summary>
        private void UpdateCanAcceptCommands()
        {
            CanAcceptCommands = !_isPausing && !_isCancellation;
        }

        /// <summary>
        /// Despite its name this method copies the file, so the source stays in place. The source
        /// is taken from DownloadingFilePath, then from the track's first content info if it is
        /// local, and then from the history record.
        /// </summary>
        private void TryMoveTrackToFolder(string folder)
        {
            string filePath = DownloadingFilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                IContentInfo contentInfo = _track.ContentInfos.FirstOrDefault();
                if (contentInfo == null || !(contentInfo is LocalContentInfo))
                {
                    contentInfo = _historyStorage.Find(_track.NativeTrack);
                }

                filePath = ((LocalContentInfo)contentInfo).Path;
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }
            }

            string newPath = Path.Combine(folder, DownloadPathProvider.GetTrackDefaultName(_track));
            // The comparison is case-insensitive on full paths, so copying into the folder that
            // already holds the file under its default name does nothing.
            if (string.Compare(Path.GetFullPath(filePath), Path.GetFullPath(newPath), true) == 0)
            {
                return;
            }
            
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // No overwrite is requested, so an existing target makes the copy throw; that
                // error, like any error creating the folder, is swallowed.
                File.Copy(filePath, newPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The global pause, resume and cancel go through the same guarded commands, so tracks in
        /// the wrong state simply ignore them.
        /// </summary>
        private void OnDownloadStateControllerPauseAll()
        {
            PauseDownloadExecute();
        }

        private void OnDownloadStateControllerResumeAll()
        {
            ResumeDownloadExecute();
        }

        private void OnDownloadStateControllerCancelAll()
        {
            StopDownloadExecute();
        }

        /// <summary>
        /// Collapses the flags into one aggregate state: searching, queued or downloading count as
        /// downloading, otherwise paused, otherwise idle. Only a real change is reported, as an
        /// (old, new) pair, so the controller can move this track from one state to the other. For
        /// example, a start that queues goes from Idle to Dowloading.
        /// </summary>
        private void RegisterMyState(string name = null, object value = null)
        {
            DownloadStateController.DownloadState new_state;
            if (IsSearching || IsQueued || IsDownloading)
            {
                new_state = DownloadStateController.DownloadState.Dowloading;
            }
            else if (IsPaused)
            {
                new_state = DownloadStateController.DownloadState.Paused;
            }
            else
            {
                new_state = DownloadStateController.DownloadState.Idle;
            }

            if (new_state != _previousState)
            {
                _downloadStateController.RegisterDownloadState(_previousState, new_state);
                _previousState = new_state;
            }
        }

        /// <summary>
        /// Produces
        /// "adat=&lt;selector&gt;[,canBuy,similarity,durationDifference]&amp;artist=...&amp;track=...".
        /// The similarity is formatted with two decimals, so 0.8734 becomes 0.87. Without a
        /// downloader only the plain track data is returned, and a non-YouTube downloader gets its
        /// own selector marker.
        /// </summary>
        private string GetAdvancedDataString()
        {
            if (_download == null || _download.Downloader == null)
            {
                return _trackDataString;
            }

            YoutubeContentDownloader youtubeContentDownloader = _download.Downloader as YoutubeContentDownloader;
            StringBuilder sb = new StringBuilder("adat=");
            if (youtubeContentDownloader != null)
            {
                YoutubeVideoEntry youtubeVideoEntry = youtubeContentDownloader.YoutubeVideoEntry;
                if (youtubeVideoEntry == null)
                {
                    sb.Append(ContentSelectorInfo.NoMatch.ToString());
                }
                else
                {
                    sb.Append(youtubeVideoEntry.ContentSelectorInfo.ToString());
                    sb.AppendFormat(",{0},{1:F2},{2}", youtubeVideoEntry.CanBuyContent, youtubeVideoEntry.TitleSimilarity, youtubeVideoEntry.DurationDifference);
                }
            }
            else
            {
                sb.Append(ContentSelectorInfo.NotYoutubeVideoEntryUsed.ToString());
            }

            if (!string.IsNullOrEmpty(_trackDataString))
            {
                sb.Append("&");
                sb.Append(_trackDataString);
            }
            return sb.ToString();
        }
        
        private void CollectDownloadStartActualEvent()
        {
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadTrackStartActual, _trackDataString);
        }

        #endregion

        #region Constants

        /// <summary>
        /// Average bitrate used only for the size estimate: 192 × 1024 = 196608 per second.
        /// </summary>
        private const double _averageBitrate = 192 * 1024;
        /// <summary>
        /// Duration in seconds assumed for the size estimate when the track reports a zero
        /// duration.
        /// </summary>
        private const int _averageDuration = 240;

        #endregion
    }
}
