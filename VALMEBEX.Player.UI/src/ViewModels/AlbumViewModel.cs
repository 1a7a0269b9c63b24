/*
 * Shows one album and its tracks to the UI and drives the download of the whole album. The
 * constructor subscribes to the album model, to its track collection, to the global cancel-all
 * event and to license updates, then builds one TrackViewModel per track, with relevant tracks
 * kept first. A download runs DownloadExecute, then
 * FindAllTracksAndScheduleAlbumTracksForDownload, then an optional AlbumSearchRequest, then
 * ScheduleAlbumTracksForDownload on the main dispatcher, then StartDownloadTrack for each track.
 * Every per-track state change reaches Update, which recomputes counters and album status. Update
 * also clears the temporary _isStarting, _isPausing and _isCancellation flags, which lock
 * CanAcceptCommands while any of them is set.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search.Requests;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Miscellaneous;
using VALMEBEX.Miscellaneous.Tools;
using Track=VALMEBEX.Player.Logic.Models.Track;

#endregion

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// The base class receives the main dispatcher, exposed as UiThreadDispatcher. Every Sync* edit
    /// of Tracks goes through it.
    /// </summary>
    public class AlbumViewModel : UiSyncedViewModel
    {
        #region Constants

        /// <summary>
        /// Placeholders are the shared URL, the message text and the via account.
        /// ShareTwitterExecute fills them, with the message already shortened by
        /// CheckLengthMessageTwitter.
        /// </summary>
        private const string _twitterUrlShare = "http://twitter.com/share?url={0}&text={1}&via={2}";
        /// <summary>
        /// Placeholders are the link, the image, the title and the summary. ShareFacebookExecute
        /// passes the formatted link name as the title and the translated caption as the summary.
        /// </summary>
        private const string _facebookUrlShare = "http://www.facebook.com/sharer.php?s=100&p[url]={0}&p[images][0]={1}&p[title]={2}&p[summary]={3}";
        /// <summary>
        /// Used as the shared image whenever the album has no LargeCoverUrl.
        /// </summary>
        private const string _pictureNoImageForFacebook = "http://www.sharesite.example/share/defaultAlbumCoverImage.png";
        private const int WaitingTimeout = 10000;

        #endregion

        #region Fields

        private string _artistName;
        private string _albumName;
        private int? _albumYear;
        private string _folderToSave;
        /// <summary>
        /// Sum of FileSize over tracks that are neither finished nor failed. UpdateCounters
        /// rebuilds it from scratch on every call.
        /// </summary>
        private double _totalFilesSize;

        private Album _album;
        /// <summary>
        /// Tracks that were already searching, queued or downloading when the album download
        /// started. When such a track reports IsFinished, it is removed from this list and its
        /// result is copied into _folderToSave. CancelExecute empties the list.
        /// </summary>
        private List<TrackViewModel> _tracksToCopy;
        private ObservableCollection<TrackViewModel> _trackViewModels;

        private int _downloadProgress;
        private int _downloadsCount;
        private int _downloadedCount;
        /// <summary>
        /// Count of tracks that are neither finished, finished with error nor unavailable. It must
        /// be zero, with at least one finished track, for IsDownloaded to be true.
        /// </summary>
        private int _totalToDownload;
        /// <summary>
        /// Pending tracks that are searching, queued, downloading or paused, counted only after the
        /// album download started or while a cancel is in progress. IsDownloading is simply this
        /// count being above zero.
        /// </summary>
        private int _activeDownloadsCount;
        /// <summary>
        /// Also the boundary of the relevant block in Tracks: relevant tracks sit at indices 0 to
        /// RelevantTracksCount - 1, and newly relevant tracks are moved to this index.
        /// </summary>
        private int _relevantTracksCount;

        private DelegateCommand _openFolderCommand;
        private IApplicationContext _applicationContext;
        private bool _isDownloading;
        private bool _isDownloaded;
        private bool _isPaused;
        /// <summary>
        /// Set when scheduling really starts the downloads. While it is true, AddTrack starts new
        /// tracks at once and finished busy tracks get copied. Cancel clears it.
        /// </summary>
        private bool _isDownloadStarted;
        private bool _isTracksInfoDownloading;
        private bool _isTracksInfoDownloaded;
        /// <summary>
        /// _isPausing, _isCancellation and _isStarting are temporary. Each is set by its command
        /// and cleared inside UpdateStatus once the per-track states show the change took effect.
        /// </summary>
        private bool _isPausing;
        private bool _isAlbumDownloadExpired;
        private bool _isCancellation;
        private bool _isStarting;
        private bool _canAcceptCommands;
        /// <summary>
        /// In history mode the track info counts as already downloaded, so FindAllTracks and the
        /// download path never start an album search.
        /// </summary>
        private bool _historyMode;
        private bool _isUnknownAlbum;
        private bool _isUnknownArtist;
        private DelegateCommand _downloadCommand;
        private DelegateCommand _pauseCommand;
        private DelegateCommand _resumeCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _moreTracksCommand;
        private DelegateCommand _shareTwitter;
        private DelegateCommand _shareFacebook;
        private DelegateCommand _searchArtistAlbums;
        private Bitmap _albumCover;
        private TrackViewModel _selectedTrack;
        /// <summary>
        /// Makes Update run for one caller at a time, so counters and status flags are never
        /// recomputed by two handlers at once.
        /// </summary>
        private readonly object _updateLock;
        private IEnumerable<string> _wordsToHighlight;
        /// <summary>
        /// Statistics payload built once from the names the album had at construction. It does not
        /// follow later renames.
        /// </summary>
        private readonly string _albumDataString;
        private bool _searchArtistTopAlbumsAvailable;
        /// <summary>
        /// Set by the download path. Whichever search-request outcome fires first schedules the
        /// downloads. The dispatched action resets the flag, so scheduling happens at most once per
        /// request to download.
        /// </summary>
        private bool _scheduleTracksForDownloadAfterFindAllTracks;

        #endregion

        #region Constructors

        public AlbumViewModel(IApplicationContext context, Album album, bool historyMode = false) :
            base(context.GlobalContext.MainDispatcher)
        {
            // The album is used straight away for subscriptions and initial values, so null is
            // rejected before any field is set.
            if (album == null)
            {
                throw new ArgumentNullException("album");
            }
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            _updateLock = new object();
            _wordsToHighlight = new Collection<string>();
            _album = album;
            // The album's own changes are mirrored into this view model's properties by
            // OnAlbumPropertyChanged.
            _album.PropertyChanged += OnAlbumPropertyChanged;
            // Later additions, removals and resets of the model's track list are reflected into
            // Tracks.
            _album.Tracks.CollectionChanged += OnTracksCollectionChanged;
            AlbumName = _album.Name;
            ArtistName = _album.ArtistName;
            AlbumYear = _album.Year;
            // The cover is shown only if its native image is a Bitmap; any other image type leaves
            // AlbumCover null.
            AlbumCover = _album.Cover != null ? _album.Cover.NativeImage as Bitmap : null;
            IsUnknownAlbum = _album.IsUnknownAlbum;
            IsUnknownArtist = _album.IsUnknownArtist;
            _applicationContext = context;
            _tracksToCopy = new List<TrackViewModel>();
            _trackViewModels = new ObservableCollection<TrackViewModel>();
            // Every insert, remove or move in Tracks recomputes counters and status through
            // Update.
            _trackViewModels.CollectionChanged += OnTrackViewModelsCollectionChanged;
            // A global cancel-all is handled exactly like the user pressing Cancel on this album.
            context.DownloadContext.DownloadStateController.CancelAll += OnDownloadStateControllerCancelAll;
            _historyMode = historyMode;
            // History albums skip the album search, so both MoreTracks and Download work with the
            // tracks already present.
            if (_historyMode)
            {
                IsTracksInfoDownloaded = true;
            }

            // Query-string style statistics payload, sent with the Download event.
            _albumDataString = string.Format("artist={0}&album={1}", _album.ArtistName, _album.Name);
            _applicationContext.PaidFeaturesContext.LicenseChecker.LicenseUpdated += OnLicenseUpdated;
            // The mediator message re-evaluates the expired flag in both directions, unlike
            // OnLicenseUpdated.
            Mediator<ApplicationGlobalMessage>.Instance.Register(OnUpdateLicenseStatusRequested, ApplicationGlobalMessage.UpdateLicenseStatus);

            // Runs last because AddTrack needs WordsToHighlight, _album.Tracks and the collection
            // subscription set up above.
            FillTracks();
        }
        #endregion

        #region Properties

        public Album AlbumModel
        {
            get
            {
                return _album;
            }
        }

        public ObservableCollection<TrackViewModel> Tracks
        {
            get
            {
                return _trackViewModels;
            }
            private set
            {
                if (_trackViewModels == value)
                {
                    return;
                }
                _trackViewModels = value;
                NotifyPropertyChanged("Tracks");
            }
        }

        /// <summary>
        /// Set only through UpdateIsFreeDownloadExpired, which depends on the license checker.
        /// </summary>
        public bool IsFreeDownloadExpired
        {
            get
            {
                return _isAlbumDownloadExpired;
            }
            set
            {
                if (_isAlbumDownloadExpired == value)
                {
                    return;
                }
                _isAlbumDownloadExpired = value;
                NotifyPropertyChanged("IsFreeDownloadExpired");
            }
        }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                if (_selectedTrack == value)
                {
                    return;
                }
                _selectedTrack = value;
                NotifyPropertyChanged("SelectedTrack");
            }
        }

        public Bitmap AlbumCover
        {
            get { return _albumCover; }
            private set
            {
                if (_albumCover == value)
                {
                    return;
                }
                _albumCover = value;
                NotifyPropertyChanged("AlbumCover");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            private set
            {
                if (_artistName == value)
                {
                    return;
                }
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get { return _albumName; }
            private set
            {
                if (_albumName == value)
                {
                    return;
                }
                _albumName = value;
                NotifyPropertyChanged("AlbumName");
            }
        }

        public int? AlbumYear
        {
            get { return _albumYear; }
            private set
            {
                if (_albumYear == value)
                {
                    return;
                }
                _albumYear = value;
                NotifyPropertyChanged("AlbumYear");
            }
        }

        /// <summary>
        /// Passed to each TrackViewModel only when AddTrack creates it. Assigning a new collection
        /// here does not update view models that already exist.
        /// </summary>
        public IEnumerable<string> WordsToHighlight
        {
            get { return _wordsToHighlight; }
            set
            {
                if (_wordsToHighlight == value)
                {
                    return;
                }
                _wordsToHighlight = value;
                NotifyPropertyChanged("WordsToHighlight");
            }
        }

        public int DownloadsCount
        {
            get
            {
                return _downloadsCount;
            }
            set
            {
                if (_downloadsCount == value)
                {
                    return;
                }
                _downloadsCount = value;
                NotifyPropertyChanged("DownloadsCount");
            }
        }

        public int DownloadedCount
        {
            get
            {
                return _downloadedCount;
            }
            set
            {
                if (_downloadedCount == value)
                {
                    return;
                }
                _downloadedCount = value;
                NotifyPropertyChanged("DownloadedCount");
            }
        }

        /// <summary>
        /// Kept in step by AddTrack, RemoveTrack and OnTrackPropertyChanged. It also marks where
        /// the relevant block ends.
        /// </summary>
        public int RelevantTracksCount
        {
            get
            {
                return _relevantTracksCount;
            }
            set
            {
                if (_relevantTracksCount == value)
                {
                    return;
                }
                _relevantTracksCount = value;
                NotifyPropertyChanged("RelevantTracksCount");
            }
        }

        /// <summary>
        /// False while a start, pause or cancel is still in progress. Every command Execute method
        /// checks it and returns early.
        /// </summary>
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
        /// True when nothing remains to download and at least one track finished. For example, 10
        /// tracks with 8 finished and 2 unavailable gives true; 10 tracks with all unavailable
        /// gives false.
        /// </summary>
        public bool IsDownloaded
        {
            get
            {
                return _isDownloaded;
            }
            private set
            {
                if (_isDownloaded == value)
                {
                    return;
                }
                _isDownloaded = value;
                NotifyPropertyChanged("IsDownloaded");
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

        public bool IsTracksInfoDownloading
        {
            get
            {
                return _isTracksInfoDownloading;
            }
            private set
            {
                if (_isTracksInfoDownloading == value)
                {
                    return;
                }
                _isTracksInfoDownloading = value;
                NotifyPropertyChanged("IsTracksInfoDownloading");
            }
        }

        public bool IsTracksInfoDownloaded
        {
            get
            {
                return _isTracksInfoDownloaded;
            }
            private set
            {
                if (_isTracksInfoDownloaded == value)
                {
                    return;
                }
                _isTracksInfoDownloaded = value;
                NotifyPropertyChanged("IsTracksInfoDownloaded");
            }
        }

        /// <summary>
        /// Whole-number average progress over finished and pending tracks, computed in
        /// UpdateCounters.
        /// </summary>
        public int DownloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            private set
            {
                if (_downloadProgress == value)
                {
                    return;
                }
                _downloadProgress = value;
                NotifyPropertyChanged("DownloadProgress");
            }
        }

        public double TotalFilesSize
        {
            get
            {
                return _totalFilesSize;
            }
            private set
            {
                if (_totalFilesSize == value)
                {
                    return;
                }
                _totalFilesSize = value;
                NotifyPropertyChanged("TotalFilesSize");
            }
        }

        public bool IsUnknownAlbum
        {
            get { return _isUnknownAlbum; }
            private set
            {
                if (_isUnknownAlbum == value)
                {
                    return;
                }
                _isUnknownAlbum = value;
                NotifyPropertyChanged("IsUnknownAlbum");
            }
        }

        public bool IsUnknownArtist
        {
            get { return _isUnknownArtist; }
            private set
            {
                if (_isUnknownArtist == value)
                {
                    return;
                }
                _isUnknownArtist = value;
                NotifyPropertyChanged("IsUnknownArtist");
            }
        }

        public bool SearchArtistTopAlbumsAvailable
        {
            // Always false for an unknown artist, whatever the backing field holds.
            get { return _searchArtistTopAlbumsAvailable && !IsUnknownArtist; }
            set
            {
                if (_searchArtistTopAlbumsAvailable == value)
                {
                    return;
                }
                _searchArtistTopAlbumsAvailable = value;
                NotifyPropertyChanged("SearchArtistTopAlbumsAvailable");
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created once, on first access. Guarding against invalid states happens
        /// inside the Execute methods, not in the command.
        /// </summary>
        public ICommand DownloadCommand
        {
            get
            {
                return _downloadCommand ?? (_downloadCommand = new DelegateCommand(DownloadExecute));
            }
        }

        public ICommand PauseCommand
        {
            get
            {
                return _pauseCommand ?? (_pauseCommand = new DelegateCommand(PauseExecute));
            }
        }

        public ICommand ResumeCommand
        {
            get
            {
                return _resumeCommand ?? (_resumeCommand = new DelegateCommand(ResumeExecute));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelExecute));
            }
        }

        public ICommand OpenFolderCommand
        {
            get
            {
                return _openFolderCommand ?? (_openFolderCommand = new DelegateCommand(OpenFolderExecute));
            }
        }

        public ICommand MoreTracksCommand
        {
            get
            {
                return _moreTracksCommand ?? (_moreTracksCommand = new DelegateCommand(MoreTracksExecute));
            }
        }

        public ICommand ShareTwitter
        {
            get { return _shareTwitter ?? (_shareTwitter = new DelegateCommand(ShareTwitterExecute)); }
        }

        public ICommand ShareFacebook
        {
            get { return _shareFacebook ?? (_shareFacebook = new DelegateCommand(ShareFacebookExecute)); }
        }

        public ICommand SearchArtistAlbumsCommand
        {
            get { return _searchArtistAlbums ?? (_searchArtistAlbums = new DelegateCommand(SearchArtistAlbumsExecute)); }
        }

        /// <summary>
        /// Raised by SearchArtistAlbumsExecute with null event data.
        /// </summary>
        public event EventHandler ArtistTopAlbumsRequested;

        #endregion

        #region Event handlers

        /// <summary>
        /// Copies changed album fields into the bound properties, so the view only ever binds to
        /// this view model.
        /// </summary>
        private void OnAlbumPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Name":
                    AlbumName = _album.Name;
                    break;
                case "ArtistName":
                    ArtistName = _album.ArtistName;
                    break;
                case "Year":
                    AlbumYear = _album.Year;
                    break;
                case "Cover":
                    AlbumCover = _album.Cover != null ? _album.Cover.NativeImage as Bitmap : null;
                    break;
                // A large cover URL that arrives after a download began, or finished, triggers
                // saving the cover into the album folder. DownloadCover does nothing if cover.jpg
                // already exists.
                case "LargeCoverUrl":
                    if (IsDownloading || IsDownloaded || IsPaused)
                    {
                        DownloadCover();
                    }
                    break;
            }
        }

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each new track is inserted at its ordered position. The calling thread then
                    // sleeps 100 ms per track, so adding 12 tracks blocks it for about 1.2
                    // seconds.
                    foreach (Track newItem in e.NewItems)
                    {
                        AddTrack(newItem);
                        Thread.Sleep(100);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Track oldItem in e.OldItems)
                    {
                        RemoveTrack(oldItem);
                    }
                    break;
                // A reset clears the view models and rebuilds them from the model's current track
                // list.
                case NotifyCollectionChangedAction.Reset:
                    Tracks.SyncClear(UiThreadDispatcher);
                    FillTracks();
                    break;
            }
        }

        /// <summary>
        /// Any structural change in Tracks, including moves of relevant tracks, refreshes counters
        /// and status.
        /// </summary>
        private void OnTrackViewModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// When a track turns relevant, its view model moves to the end of the relevant block and
        /// the block grows by one. For example, with 3 relevant tracks, a track at index 7 moves to
        /// index 3 and the count becomes 4. A track turning irrelevant is not moved.
        /// </summary>
        private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsRelevant")
            {
                var track = sender as Track;
                if (track != null && track.IsRelevant)
                {
                    var trackViewModel = Tracks.FirstOrDefault(item => item.Track == track);
                    if (trackViewModel != null)
                    {
                        int index = Tracks.IndexOf(trackViewModel);
                        Tracks.SyncMove(UiThreadDispatcher, index, RelevantTracksCount);
                        RelevantTracksCount++;
                    }
                }
            }
        }

        private void OnTrackDownloadViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Changes in activity or progress only need counters and status refreshed.
            if (args.PropertyName == "IsDownloading" || args.PropertyName == "IsQueued" || args.PropertyName == "IsSearching" || args.PropertyName == "IsPaused" || args.PropertyName == "Progress")
            {
                Update();
            }
            else if (args.PropertyName == "IsFinished")
            {
                Update();
                // A finished track that was busy elsewhere when the album started leaves the copy
                // list. Its file is copied into the album folder only if the download was not
                // cancelled meanwhile.
                TrackViewModel trackToCopy = _tracksToCopy.FirstOrDefault(t => t.TrackDownloadViewModel == sender);
                if (trackToCopy != null)
                {
                    _tracksToCopy.Remove(trackToCopy);
                    if (trackToCopy.TrackDownloadViewModel.IsFinished && _isDownloadStarted)
                    {
                        trackToCopy.TrackDownloadViewModel.CopyResultToFolder(_folderToSave);
                    }
                }
            }
            else if (args.PropertyName == "IsContentUnavailable" || args.PropertyName == "IsFinishedWithError")
            {
                Update();
                // After a failure, the album folder may be removed if every track has now failed.
                CheckIfAllTracksFailed();
            }
        }

        /// <summary>
        /// An error does not set IsTracksInfoDownloaded, so a later MoreTracks or Download may
        /// search again. A pending download still goes ahead with the tracks already known.
        /// </summary>
        private void OnAlbumSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        /// <summary>
        /// Only a completed search marks the track info as downloaded. That stops any further album
        /// searches for this view model.
        /// </summary>
        private void OnAlbumSearchRequestCompleted(SearchRequest searchRequest, bool final)
        {
            IsTracksInfoDownloading = false;
            IsTracksInfoDownloaded = true;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        /// <summary>
        /// A dequeued request is treated like a failure: the flag stays unset and pending
        /// scheduling still runs.
        /// </summary>
        private void OnAlbumSearchRequestDequeued(SearchRequest searchRequest)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        /// <summary>
        /// A cancelled search also lets a waiting download go ahead with the current tracks.
        /// </summary>
        private void OnAlbumSearchRequestCancelled(SearchRequest searchRequest)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        /// <summary>
        /// Runs only while the album is marked expired. A license update can clear the flag here
        /// but never set it.
        /// </summary>
        private void OnLicenseUpdated(object sender, EventArgs args)
        {
            if (IsFreeDownloadExpired)
            {
                UpdateIsFreeDownloadExpired();
            }
        }

        private void OnUpdateLicenseStatusRequested(object args)
        {
            UpdateIsFreeDownloadExpired();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Downloads are blocked only when there is no valid license and the free album download
        /// has expired.
        /// </summary>
        private void UpdateIsFreeDownloadExpired()
        {
            ILicenseChecker licenseChecker = _applicationContext.PaidFeaturesContext.LicenseChecker;
            IsFreeDownloadExpired = !licenseChecker.IsLicenseValid && licenseChecker.IsFreeAlbumDownloadExpired;
        }

        private void DownloadExecute()
        {
            // Ignored while another command is still taking effect, or when the album is
            // downloading or already complete.
            if (!CanAcceptCommands || IsDownloading || IsDownloaded)
            {
                return;
            }

            // The target folder is fixed here and reused by copying, cover saving, cleanup and
            // OpenFolder.
            _folderToSave = DownloadPathProvider.GetAlbumDownloadPath(_applicationContext, _album);

            if (String.IsNullOrEmpty(_folderToSave))
            {
                // A null or empty path aborts with no state changed and no statistics sent.
                return;
            }
            // Commands stay locked from here until UpdateStatus sees at least one active download,
            // or until the license check abandons the start.
            _isStarting = true;
            UpdateCanAcceptCommands();
            FindAllTracksAndScheduleAlbumTracksForDownload();
            // Recorded as soon as the start is requested, even if scheduling later stops at the
            // track limit.
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadAlbumStart, _albumDataString);
        }

        private void FindAllTracksAndScheduleAlbumTracksForDownload()
        {
            // Set before the search is enqueued, so any of the four request outcome handlers will
            // find it set and schedule the downloads.
            _scheduleTracksForDownloadAfterFindAllTracks = true;
            // Without a search controller, or with the track info already fetched, the downloads
            // are scheduled straight away.
            if (!IsTracksInfoDownloaded && _applicationContext.SearchContext.InfoSearchController != null)
            {
                FindAllTracks();
            }
            else
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        private void ScheduleAlbumTracksForDownload()
        {
            // Runs later on the main dispatcher, so the track counts and license check use the
            // state at that moment.
            _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                                                                                         {
                                                                                             // A second trigger, for example a duplicate request
                                                                                             // outcome, finds the flag already cleared and does
                                                                                             // nothing.
                                                                                             if (!_scheduleTracksForDownloadAfterFindAllTracks)
                                                                                             {
                                                                                                 return;
                                                                                             }
                                                                                             _scheduleTracksForDownloadAfterFindAllTracks = false;
                                                                                             
                                                                                             if (!_applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid)
                                                                                             {
                                                                                                 // Counts tracks that would need a new download: not
                                                                                                 // downloading, searching, queued or finished.
                                                                                                 int tracksToStartCount = Tracks.Count(t => !t.TrackDownloadViewModel.IsDownloading
                                                                                                                                            && !t.TrackDownloadViewModel.IsSearching
                                                                                                                                            && !t.TrackDownloadViewModel.IsQueued
                                                                                                                                            && !t.TrackDownloadViewModel.IsFinished);
                                                                                                 // More than 3 tracks to start counts as a huge
                                                                                                 // album. For example, 5 tracks with 2 available
                                                                                                 // shows the huge-album dialog, while 3 tracks with 1
                                                                                                 // available shows the normal dialog with 3.
                                                                                                 bool isHugeAlbum = tracksToStartCount > 3;
                                                                                                 if (_applicationContext.PaidFeaturesContext.TracksDownloadLimiter.TracksAvailableCount < tracksToStartCount)
                                                                                                 {
                                                                                                     if (isHugeAlbum)
                                                                                                     {
                                                                                                         _applicationContext.PaidFeaturesContext.TracksLimitDialogController.ShowHugeAlbumDialog();
                                                                                                     }
                                                                                                     else
                                                                                                     {
                                                                                                         _applicationContext.PaidFeaturesContext.TracksLimitDialogController.ShowDialog(tracksToStartCount);
                                                                                                     }

                                                                                                     // The license is checked again after the dialog
                                                                                                     // call. If it is still invalid, the start is
                                                                                                     // abandoned: _isStarting is cleared so commands
                                                                                                     // unlock, and no track starts.
                                                                                                     if (!_applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid)
                                                                                                     {
                                                                                                         _isStarting = false;
                                                                                                         UpdateCanAcceptCommands();
                                                                                                         return;
                                                                                                     }
                                                                                                 }
                                                                                             }
                                                                                             
                                                                                             // Set before the loop, so tracks added while
                                                                                             // downloads run are started by AddTrack, and busy
                                                                                             // tracks get copied when they finish.
                                                                                             _isDownloadStarted = true;
                                                                                             foreach (TrackViewModel trackViewModel in Tracks)
                                                                                             {
                                                                                                 StartDownloadTrack(trackViewModel);
                                                                                             }
                                                                                             DownloadCover();
                                                                                             // Handles the case where every track already failed
                                                                                             // or is unavailable, so the new folder is removed.
                                                                                             CheckIfAllTracksFailed();
                                                                                         }));
        }

        private void PauseExecute()
        {
            // Ignored when commands are locked or the album is already paused.
            if (!CanAcceptCommands || IsPaused)
            {
                return;
            }
            // Held until UpdateStatus sees every pending track paused. Until then, commands stay
            // locked.
            _isPausing = true;
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                // Only tracks in an active state receive the pause. Finished, failed and already
                // paused tracks are left alone.
                if (trackViewModel.TrackDownloadViewModel.IsSearching || trackViewModel.TrackDownloadViewModel.IsQueued || trackViewModel.TrackDownloadViewModel.IsDownloading)
                {
                    trackViewModel.TrackDownloadViewModel.PauseDownload.Execute(null);
                }
            }
        }

        private void ResumeExecute()
        {
            // Ignored unless the album is paused and commands are unlocked.
            if (!CanAcceptCommands || !IsPaused)
            {
                return;
            }
            // _isStarting unlocks commands and clears IsPaused once UpdateStatus sees an active
            // download again.
            _isStarting = true;
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                if (trackViewModel.TrackDownloadViewModel.IsPaused)
                {
                    trackViewModel.TrackDownloadViewModel.ResumeDownload.Execute(null);
                }
            }
        }

        private void CancelExecute()
        {
            // Only an active album download can be cancelled.
            if (!CanAcceptCommands || !IsDownloading)
            {
                return;
            }
            _isCancellation = true;
            // Cleared before the tracks are stopped, so IsFinished events that arrive afterwards
            // copy nothing, and new tracks do not start.
            _isDownloadStarted = false;
            _tracksToCopy.Clear();
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                // Finished tracks keep their results. Every other track, searching, queued,
                // downloading or paused, gets the stop command.
                if (!trackViewModel.TrackDownloadViewModel.IsFinished)
                {
                    trackViewModel.TrackDownloadViewModel.StopDownload.Execute(null);
                }
            }
        }

        private void ShareTwitterExecute()
        {
            // The translated template takes the shortened album and artist text as its only
            // argument.
            string mesageText = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgTwitterShareText");
            mesageText = string.Format(mesageText, CheckLengthMessageTwitter());
            string shareTitle = "SampleShareAccount";
            string shareUrl = "sharesite.example";
            
            // The URL is opened through the shell with the system's default handler.
            Process.Start(string.Format(_twitterUrlShare, shareUrl, mesageText, shareTitle));
        }

        /// <summary>
        /// Builds "album (year) connector artist" and shortens it to at most 65 characters. The
        /// connector is the first run of a whitespace, word characters and a whitespace found in
        /// the translated link-name text.
        /// </summary>
        private string CheckLengthMessageTwitter()
        {
            string message = (string) _applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
            var reg = new Regex(@"\s\w*\s");
            Match match = reg.Match(message);
            string messageText = AlbumName + " (" + AlbumYear + ")" + match + ArtistName;

            if (!AlbumYear.HasValue)
            {
                messageText = AlbumName + match + ArtistName;
            }

            // At exactly 65 characters, the last 3 characters of the album name are dropped, and
            // the year is left out of the result.
            if (messageText.Length == 65)
            {
                string shortenedAlbumName = AlbumName.Remove(AlbumName.Length - 3);
                messageText = shortenedAlbumName + match + ArtistName;
                return messageText;
            }
            string albumName = AlbumName;
            bool isChecked = false;
            // First the year is dropped, then one character is cut per pass. When the text reaches
            // exactly 65 characters, 3 more are cut and replaced by "...". For example, a
            // 68-character text without year passes 67, 66 and 65, then ends as the name minus 6
            // characters plus dots, at 65 characters.
            while (messageText.Length > 65)
            {
                // Dropping the year removes " (yyyy)", 7 characters for a four-digit year. It can
                // jump below 65 (from 70 to 63). The same pass still cuts one character (to 62),
                // and the loop ends.
                if (AlbumYear.HasValue && isChecked == false)
                {
                    messageText = albumName + match + ArtistName;
                    isChecked = true;
                    if (messageText.Length == 65)
                    {
                        string shortenedAlbumName = albumName.Remove(albumName.Length - 3);
                        messageText = shortenedAlbumName + match + ArtistName;
                        return messageText;
                    }
                }
                
                albumName = albumName.Remove(albumName.Length - 1);
                messageText = albumName + match + ArtistName;
                if (messageText.Length == 65)
                {
                    string shortenedAlbumName = albumName.Remove(albumName.Length - 3);
                    const string threeDots = "...";
                    messageText = shortenedAlbumName + threeDots + match + ArtistName;
                    return messageText;
                }
            }
            return RemoveIncorrectCharactersUrl(messageText);
        }

        private string RemoveIncorrectCharactersUrl(string url)
        {
            // Percent-encodes four characters. "%" comes first so the escapes added afterwards are
            // not encoded again. For example, "A&B" becomes "A%26B".
            return url.Replace("%", "%25").Replace("\"", "%22").Replace("\\", "%5C").Replace("&", "%26");
        }

        private void ShareFacebookExecute()
        {
            // All four texts come from the translation manager. The culture value picks the path
            // segment of the shared URL.
            string shareTitle = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareCaption");
            string messageText = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareText");
            string linkName = (string) _applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
            string culture = (string)_applicationContext.GlobalContext.TranslationManager.Translate("cultureRedirect");
           
            if (!_albumYear.HasValue)
            {
                linkName = String.Format(linkName, AlbumName, "", ArtistName);
                linkName = RemoveIncorrectCharactersUrl(linkName);
            }
            else
            {
                linkName = String.Format(linkName, AlbumName, "(" + AlbumYear + ")", ArtistName);
                linkName = RemoveIncorrectCharactersUrl(linkName);
            }
            
            // The album's large cover URL is used when present. Otherwise the fixed fallback image
            // is used.
            string cover = _album.LargeCoverUrl;
            if (string.IsNullOrEmpty(_album.LargeCoverUrl))
            {
                cover = _pictureNoImageForFacebook;
            }
            
            string shareUrl = "http://www.sharesite.example/";
            // A non-empty culture value is added as a path segment after the site root.
            if (!string.IsNullOrEmpty(culture))
            {
                shareUrl = string.Format(@"http://www.sharesite.example/{0}/", culture);
            }

            Process.Start(String.Format(_facebookUrlShare, shareUrl, cover, linkName, shareTitle));
        }

        /// <summary>
        /// Opens the save folder chosen for this session. Failing that, it opens the folder of the
        /// first finished track's file. If neither is known, it does nothing.
        /// </summary>
        private void OpenFolderExecute()
        {
            if (!CanAcceptCommands)
            {
                return;
            }
            string folderPath = null;
            if (!string.IsNullOrEmpty(_folderToSave))
            {
                folderPath = _folderToSave;
            }
            else
            {
                TrackViewModel trackViewModel = Tracks.FirstOrDefault(t => t.TrackDownloadViewModel.IsFinished);
                if (trackViewModel != null)
                {
                    folderPath = trackViewModel.TrackDownloadViewModel.GetFileFolderPathIfExist();
                }
                if (string.IsNullOrEmpty(folderPath))
                {
                    return;
                }
            }
            // Explorer receives the folder path as its argument.
            Process.Start("explorer.exe", folderPath);
        }

        private void MoreTracksExecute()
        {
            // The usage is recorded even when FindAllTracks then returns early because the info is
            // already downloaded.
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchMoreTracks);
            FindAllTracks();
        }

        private void FindAllTracks()
        {
            // Runs at most once per view model after a completed search. It also never runs
            // without a search controller.
            if (IsTracksInfoDownloaded || _applicationContext.SearchContext.InfoSearchController == null)
            {
                return;
            }
            
            IsTracksInfoDownloading = true;
            // This LINQ query is deferred. It reads Tracks when the request enumerates it, not
            // here.
            IEnumerable<ITrack> tracks = from t in Tracks select t.Track.NativeTrack;
            var albumSearchRequest = new AlbumSearchRequest
                                         {
                                             Album = AlbumName,
                                             Artist = ArtistName,
                                             Tracks = tracks
                                         };
            // All four outcomes are handled, and each handler unsubscribes, so the request keeps
            // no reference back to this view model afterwards.
            albumSearchRequest.Cancelled += OnAlbumSearchRequestCancelled;
            albumSearchRequest.Dequeued += OnAlbumSearchRequestDequeued;
            albumSearchRequest.Completed += OnAlbumSearchRequestCompleted;
            albumSearchRequest.ErrorOccurred += OnAlbumSearchRequestErrorOccurred;
            _applicationContext.SearchContext.InfoSearchController.Enqueue(albumSearchRequest, false);
        }

        /// <summary>
        /// Mirrors the four subscriptions made in FindAllTracks.
        /// </summary>
        private void UnsubscribeFromAlbumSearchRequest(SearchRequest albumSearchRequest)
        {
            albumSearchRequest.Cancelled -= OnAlbumSearchRequestCancelled;
            albumSearchRequest.Dequeued -= OnAlbumSearchRequestDequeued;
            albumSearchRequest.Completed -= OnAlbumSearchRequestCompleted;
            albumSearchRequest.ErrorOccurred -= OnAlbumSearchRequestErrorOccurred;
        }

        /// <summary>
        /// Adds every model track in order, so each inserted index is computed against the tracks
        /// already present.
        /// </summary>
        private void FillTracks()
        {
            foreach (Track track in _album.Tracks)
            {
                AddTrack(track);
            }
        }

        private void RemoveTrack(Track track)
        {
            // Matched by reference to the model track. An unknown track is ignored.
            TrackViewModel trackViewModel = Tracks.FirstOrDefault(t => t.Track == track);
            if (trackViewModel != null)
            {
                if (track.IsRelevant)
                {
                    // Keeps the relevant-block boundary correct before the view model leaves the
                    // list.
                    RelevantTracksCount--;
                }
                // Both subscriptions are removed, so the removed track no longer triggers moves or
                // Update.
                track.PropertyChanged -= OnTrackPropertyChanged;
                trackViewModel.TrackDownloadViewModel.PropertyChanged -= OnTrackDownloadViewModelPropertyChanged;
                Tracks.SyncRemove(UiThreadDispatcher, trackViewModel);
            }
        }

        private void AddTrack(Track track)
        {
            // Watches IsRelevant, so the track can be moved into the relevant block later.
            track.PropertyChanged += OnTrackPropertyChanged;
            var trackViewModel = new TrackViewModel(_applicationContext, track);
            trackViewModel.WordsToHighlight = WordsToHighlight;
            trackViewModel.TrackDownloadViewModel.PropertyChanged += OnTrackDownloadViewModelPropertyChanged;

            int index;
            // A relevant track goes to its position among relevant model tracks. A non-relevant
            // track goes to its position in the whole model list. For example, with model order [A
            // relevant, B, C relevant, D], adding C gives index 1 and adding D gives index 3.
            if (track.IsRelevant)
            {
                index = _album.Tracks.Where(t => t.IsRelevant).TakeWhile(t => t != track).Count();
            }
            else
            {
                index = _album.Tracks.TakeWhile(t => t != track).Count();                
            }

            // Inserted through the UI dispatcher. This raises CollectionChanged, which runs
            // Update.
            Tracks.SyncInsert(UiThreadDispatcher, index, trackViewModel);
            if (track.IsRelevant)
            {
                RelevantTracksCount++;
            }
            // Tracks that appear during an album download start downloading right away, into the
            // same folder.
            if (_isDownloadStarted)
            {
                StartDownloadTrack(trackViewModel);
            }
        }

        private void Update()
        {
            // Counters must run first, because UpdateStatus reads _activeDownloadsCount and
            // _totalToDownload, and the command lock reads the flags UpdateStatus clears.
            lock (_updateLock)
            {
                UpdateCounters();
                UpdateStatus();
                UpdateCanAcceptCommands();
            }
        }

        private void UpdateCanAcceptCommands()
        {
            // Any temporary operation in progress blocks every guarded command.
            CanAcceptCommands = !_isCancellation && !_isPausing && !_isStarting;
        }

        private void UpdateStatus()
        {
            IsDownloading = _activeDownloadsCount > 0;
            IsDownloaded = _totalToDownload == 0 && DownloadedCount > 0;
            if (_isStarting)
            {
                // Start ends once a download is active. If the start was a resume, the album
                // leaves the paused state at that moment.
                _isStarting = !IsDownloading;
                if (IsPaused && !_isStarting)
                {
                    IsPaused = false;
                }
            }
            if (_isCancellation)
            {
                // Cancellation stays in progress until no track is active any more.
                _isCancellation = IsDownloading;
            }
            if (_isPausing)
            {
                // Pause completes when every pending track is paused. If no pending tracks remain,
                // All is true, and the album is marked paused at once.
                Func<TrackViewModel, bool> condition = t => !t.TrackDownloadViewModel.IsContentUnavailable && !t.TrackDownloadViewModel.IsFinished && !t.TrackDownloadViewModel.IsFinishedWithError;
                if (Tracks.Where(condition).All(t => t.TrackDownloadViewModel.IsPaused))
                {
                    _isPausing = false;
                    IsPaused = true;
                }
            }
        }

        /// <summary>
        /// For example, take 4 tracks: 1 finished, 1 failed, and 2 active at 50% and 0%. That gives
        /// DownloadsCount 3 and progress (100 + 50 + 0) / 3 = 50. Failed and unavailable tracks
        /// count in neither the total nor the average.
        /// </summary>
        private void UpdateCounters()
        {
            int downloadsCount = 0;
            int downloadedCount = 0;
            double totalFilesSize = 0;
            double overallProgress = 0;
            _totalToDownload = 0;
            _activeDownloadsCount = 0;
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                TrackDownloadViewModel trackDownloadViewModel = trackViewModel.TrackDownloadViewModel;
                if (trackDownloadViewModel.IsFinished)
                {
                    downloadedCount++;
                    downloadsCount++;
                    overallProgress += 100;
                }
                else if (!trackDownloadViewModel.IsFinishedWithError && !trackDownloadViewModel.IsContentUnavailable)
                {
                    totalFilesSize += trackDownloadViewModel.FileSize;
                    _totalToDownload++;
                    downloadsCount++;
                    // Before the album download starts, pending tracks count towards totals and
                    // size but add no progress and no active downloads.
                    if (_isDownloadStarted || _isCancellation)
                    {
                        if (trackDownloadViewModel.IsDownloading || trackDownloadViewModel.IsQueued || trackDownloadViewModel.IsPaused || trackDownloadViewModel.IsSearching)
                        {
                            _activeDownloadsCount++;
                            overallProgress += trackDownloadViewModel.Progress;
                        }
                    }
                }
            }

            DownloadsCount = downloadsCount;
            DownloadedCount = downloadedCount;
            TotalFilesSize = totalFilesSize;
            // With no countable tracks, progress is reported as 0 to avoid dividing by zero.
            if (downloadsCount > 0)
            {
                DownloadProgress = (int)(overallProgress / downloadsCount);
            }
            else
            {
                DownloadProgress = 0;
            }
        }

        private void StartDownloadTrack(TrackViewModel trackViewModel)
        {
            var trackDownloadViewModel = trackViewModel.TrackDownloadViewModel;
            // A track busy in another download is not restarted. It is queued so its result is
            // copied when it finishes.
            if (trackDownloadViewModel.IsDownloading || trackDownloadViewModel.IsSearching || trackDownloadViewModel.IsQueued)
            {
                _tracksToCopy.Add(trackViewModel);
            }
            else if (trackDownloadViewModel.IsFinished)
            {
                // An already finished track needs no new download; its file is copied into the
                // album folder.
                trackDownloadViewModel.CopyResultToFolder(_folderToSave);
            }
            else
            {
                // Everything else starts a new download, with the album folder passed as the
                // command parameter.
                trackDownloadViewModel.StartDownload.Execute(_folderToSave);
            }
            Update();
        }

        private void CheckIfAllTracksFailed()
        {
            // Cleanup needs a chosen folder that still exists on disk.
            if (String.IsNullOrEmpty(_folderToSave))
            {
                return;
            }
            if (!Directory.Exists(_folderToSave))
            {
                return;
            }

            int tracksFailedCount = Tracks.Count(t => t.TrackDownloadViewModel.IsContentUnavailable || t.TrackDownloadViewModel.IsFinishedWithError);
            // The folder is removed only when every track failed. An album with no tracks also
            // matches, since 0 equals 0.
            if (tracksFailedCount == Tracks.Count)
            {
                try
                {
                    // Non-recursive delete, so a folder that is not empty throws. Any exception is
                    // swallowed, and the folder stays.
                    Directory.Delete(_folderToSave);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Subscribed in the constructor to the download controller's CancelAll event. It goes
        /// through the same guards as the Cancel command.
        /// </summary>
        private void OnDownloadStateControllerCancelAll()
        {
            CancelExecute();
        }

        private void DownloadCover()
        {
            if (String.IsNullOrEmpty(_folderToSave))
            {
                return;
            }

            // The cover is always saved as cover.jpg in the album folder. An existing file is
            // never overwritten.
            string coverPath = Path.Combine(_folderToSave, "cover.jpg");
            if (!File.Exists(coverPath))
            {
                // The download is started asynchronously. This method does not wait for it or
                // report its result.
                _applicationContext.DownloadContext.AlbumCoverDownloader.DownloadAlbumCoverAsync(_album, coverPath);
            }
        }

        private void SearchArtistAlbumsExecute()
        {
            // Raised only when someone is subscribed, with this view model as sender.
            if (ArtistTopAlbumsRequested != null)
            {
                ArtistTopAlbumsRequested.Invoke(this, null);
            }
        }

        #endregion
    }
}
