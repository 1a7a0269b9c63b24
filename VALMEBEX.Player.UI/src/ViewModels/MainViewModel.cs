/*
 * Coordinates the main window's state. It owns two search view models, one for the web and one for
 * download history, along with the playback, downloads, settings and genres view models, and it
 * derives the flags the view binds to. Changes arrive as PropertyChanged and CollectionChanged
 * events from the child view models, the history track store and an update checker. Each flag
 * setter then feeds CollectNothingFoundEvent and UpdateIsGenresVisible, so genre browsing is shown
 * only on an idle, empty web tab. Only one result album collection is listened to at a time, and
 * it is swapped whenever a search view model publishes a new result model.
 */
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Settings;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.Views;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VALMEBEX.Player.UI.ViewModels
{
    internal class MainViewModel : UiSyncedViewModel
    {
        private UserSettings _userSettings;
        private SearchResultViewModel _searchResultViewModel;
        private DownloadsViewModel _downloadsViewModel;
        private PlaybackViewModel _playbackViewModel;
        private TracksAvailableViewModel _tracksAvailableViewModel;
        private UnlimitedTracksExpirationTimerViewModel _unlimitedTracksExpirationTimerViewModel;
        private SearchViewModel _webSearchViewModel;
        private SearchViewModel _historySearchViewModel;
        private SettingsViewModel _settingsViewModel;
        private GenresViewModel _genresViewModel;
        private DelegateCommand _switchToSettingsCommand;
        private int _selectedTabIndex;
        private bool _hasNewVersion;
        private ProgramUpdateChecker _programUpdateChecker;
        /// <summary>
        /// The result model whose Albums collection currently has OnAlbumsCollectionChanged
        /// attached. It must be detached before this field is replaced, or an old collection would
        /// keep driving HasSearchResult.
        /// </summary>
        private SearchResultViewModel _currentSearchResultViewModel;
        private bool _hasSearchResult;
        /// <summary>
        /// Latch so that SearchNothingFound is reported once per empty-result episode.
        /// CollectNothingFoundEvent clears it as soon as the condition stops holding.
        /// </summary>
        private bool _isNothingFoundSent;
        private bool _isSearchRequestNotNull;
        private bool _hasAnyDownloads;
        private bool _isGenresVisible;
        private bool _isExpiringKeyTimerVisible;
        private DelegateCommand _getUpdateCommand;
        private IApplicationContext _applicationContext;
        private DelegateCommand _browseWebsiteCommand;
        private DelegateCommand _facebookCommand;
        private DelegateCommand _twitterCommand;

        public MainViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            // The field already defaults to 0, so this assignment hits the setter's early return
            // and raises nothing. The self-subscription on the next line is what later turns tab
            // switches into refreshed search flags.
            SelectedTabIndex = 0;
            PropertyChanged += OnMainViewModelPropertyChanged;

            _webSearchViewModel = new SearchViewModel(applicationContext, applicationContext.SearchContext, false);
            _historySearchViewModel = new SearchViewModel(applicationContext, applicationContext.HistoryContext, true);

            // Both search view models share one handler. A new SearchResultViewModel of the search
            // on the selected tab becomes the tracked result model; a tab switch tracks that tab's.
            _webSearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;
            _historySearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;

            // Tracking starts with the web results, which matches tab 0.
            _currentSearchResultViewModel = _webSearchViewModel.SearchResultViewModel;
            _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            _downloadsViewModel = new DownloadsViewModel(applicationContext);
            _playbackViewModel = new PlaybackViewModel(applicationContext);
            _tracksAvailableViewModel = new TracksAvailableViewModel(applicationContext);
            _unlimitedTracksExpirationTimerViewModel = new UnlimitedTracksExpirationTimerViewModel(applicationContext);
            _settingsViewModel = new SettingsViewModel(applicationContext);
            _genresViewModel = new GenresViewModel(applicationContext);
            _genresViewModel.PropertyChanged += OnGenresViewModelPropertyChanged;
            _userSettings = applicationContext.GlobalContext.UserSettings;

            // Any change to the history track store can mark downloads as completed in the
            // persisted user settings; see OnTracksCollectionChanged.
            applicationContext.HistoryContext.HistoryStorage.Tracks.CollectionChanged += OnTracksCollectionChanged;

            // HasAnyDownloads is set only here, from the history count at construction time. The
            // collection handler below does not touch it.
            if (applicationContext.HistoryContext.HistoryStorage.Tracks.Count != 0)
            {
                HasAnyDownloads = true;
            }
            // This must be assigned before CheckForProgramUpdate and UpdateIsGenresVisible run.
            // UpdateIsGenresVisible reads SearchContext from it, and a reported update reaches it
            // through the statistics call in HasNewVersion.
            _applicationContext = applicationContext;
            _programUpdateChecker = new ProgramUpdateChecker();

            CheckForProgramUpdate();

            // Computes the initial genres visibility once every input exists. If the web search is
            // idle and the availability checker reports true, genres start visible, because the
            // other flags are still false.
            UpdateIsGenresVisible();
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                if (value == _selectedTabIndex)
                {
                    return;
                }
                _selectedTabIndex = value;
                Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.SearchTabChangeRequested, null);
                NotifyPropertyChanged("SelectedTabIndex");
                // Runs after the notification, by which time OnMainViewModelPropertyChanged has
                // already refreshed HasSearchResult and IsSearchRequestNotNull for the new tab.
                // This call covers the case where neither of those values changed.
                UpdateIsGenresVisible();
            }
        }

        /// <summary>
        /// Read straight from user settings rather than from a field, so OnTracksCollectionChanged
        /// must raise the change notification itself after writing the setting.
        /// </summary>
        public bool HasAnyDownloadsCompleted
        {
            get { return _userSettings.HasAnyDownloadsCompleted; }
        }

        public SearchViewModel WebSearchViewModel
        {
            get { return _webSearchViewModel; }
            set
            {
                if (value == _webSearchViewModel)
                {
                    return;
                }
                _webSearchViewModel = value;
                NotifyPropertyChanged("WebSearchViewModel");
            }
        }

        public SearchViewModel HistorySearchViewModel
        {
            get { return _historySearchViewModel; }
            set
            {
                if (value == _historySearchViewModel)
                {
                    return;
                }
                _historySearchViewModel = value;
                NotifyPropertyChanged("HistorySearchViewModel");
            }
        }

        public SearchResultViewModel SearchResultViewModel
        {
            get { return _searchResultViewModel; }
            set
            {
                if (value == _searchResultViewModel)
                {
                    return;
                }
                _searchResultViewModel = value;
                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

        public GenresViewModel GenresViewModel
        {
            get { return _genresViewModel; }
        }

        public SettingsViewModel SettingsViewModel
        {
            get { return _settingsViewModel; }
        }

        public DownloadsViewModel DownloadsViewModel
        {
            get { return _downloadsViewModel; }
        }

        public PlaybackViewModel PlaybackViewModel
        {
            get { return _playbackViewModel; }
        }

        public TracksAvailableViewModel TracksAvailableViewModel
        {
            get { return _tracksAvailableViewModel; }
        }

        public UnlimitedTracksExpirationTimerViewModel UnlimitedTracksExpirationTimerViewModel
        {
            get { return _unlimitedTracksExpirationTimerViewModel; }
        }

        public bool HasNewVersion
        {
            get { return _hasNewVersion; }
            set
            {
                if (_hasNewVersion == value)
                {
                    return;
                }
                _hasNewVersion = value;
                // The equality guard above means UpdateAvailableShown is reported only on a
                // false-to-true transition, not on every repeat of the same value.
                if (_hasNewVersion)
                {
                    _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.UpdateAvailableShown);
                }
                NotifyPropertyChanged("HasNewVersion");
                UpdateIsGenresVisible();
            }
        }

        public bool HasSearchResult
        {
            get { return _hasSearchResult; }
            set
            {
                if (_hasSearchResult == value)
                {
                    return;
                }
                _hasSearchResult = value;
                // CollectNothingFoundEvent runs after the field is stored, so it sees the new
                // value together with the current IsSearchRequestNotNull.
                CollectNothingFoundEvent();
                NotifyPropertyChanged("HasSearchResult");
                UpdateIsGenresVisible();
            }
        }

        public bool IsSearchRequestNotNull
        {
            get { return _isSearchRequestNotNull; }
            set
            {
                if (_isSearchRequestNotNull == value)
                {
                    return;
                }
                _isSearchRequestNotNull = value;
                // The same ordering as in HasSearchResult applies: the nothing-found check must
                // see the updated request flag.
                CollectNothingFoundEvent();
                NotifyPropertyChanged("IsSearchRequestNotNull");
                UpdateIsGenresVisible();
            }
        }

        public bool HasAnyDownloads
        {
            get { return _hasAnyDownloads; }
            set
            {
                if (_hasAnyDownloads == value)
                {
                    return;
                }
                _hasAnyDownloads = value;
                NotifyPropertyChanged("HasAnyDownloads");
            }
        }

        public bool IsGenresVisible
        {
            get { return _isGenresVisible; }
            // The setter is private because the value is only ever derived by
            // UpdateIsGenresVisible.
            private set
            {
                if (_isGenresVisible == value)
                {
                    return;
                }
                _isGenresVisible = value;
                NotifyPropertyChanged("IsGenresVisible");
            }
        }

        /// <summary>
        /// Each command is created on first access and cached, so every binding receives the same
        /// instance.
        /// </summary>
        public System.Windows.Input.ICommand SwitchToSettingsCommand
        {
            get
            {
                if (_switchToSettingsCommand == null)
                {
                    _switchToSettingsCommand = new DelegateCommand(SwitchToSettingsCommandExecute);
                }
                return _switchToSettingsCommand;
            }
        }

        public System.Windows.Input.ICommand GetUpdateCommand
        {
            get
            {
                if (_getUpdateCommand == null)
                {
                    _getUpdateCommand = new DelegateCommand(GetUpdateExecute);
                }
                return _getUpdateCommand;
            }
        }

        public System.Windows.Input.ICommand FacebookCommand
        {
            get
            {
                if (_facebookCommand == null)
                {
                    _facebookCommand = new DelegateCommand(FacebookCommandExecute);
                }
                return _facebookCommand;
            }
        }

        public System.Windows.Input.ICommand TwitterCommand
        {
            get
            {
                if (_twitterCommand == null)
                {
                    _twitterCommand = new DelegateCommand(TwitterCommandExecute);
                }
                return _twitterCommand;
            }
        }

        /// <summary>
        /// Turns a genre-browser selection into a web search. An artist selection copies the name
        /// into the search box and passes it as the command parameter. A tag selection searches for
        /// the tag prefixed with '#' and passes a null parameter; for example, TagName "jazz"
        /// becomes "#jazz". Other property names are ignored.
        /// </summary>
        private void OnGenresViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GenresViewModel genresViewModel = sender as GenresViewModel;
            if (genresViewModel == null)
            {
                return;
            }
            if (e.PropertyName == "ArtistName")
            {
                _webSearchViewModel.SearchText = genresViewModel.ArtistName;
                _webSearchViewModel.SearchCommand.Execute(genresViewModel.ArtistName);
            }
            else if (e.PropertyName == "TagName")
            {
                _webSearchViewModel.SearchText = "#" + genresViewModel.TagName;
                _webSearchViewModel.SearchCommand.Execute(null);
            }
        }

        /// <summary>
        /// Whatever the action, the persisted flag ends up true. The condition only skips rewriting
        /// and re-notifying for non-Add changes once the flag is already set, and nothing here ever
        /// clears it.
        /// </summary>
        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add || _userSettings.HasAnyDownloadsCompleted == false)
            {
                _userSettings.HasAnyDownloadsCompleted = true;
                NotifyPropertyChanged("HasAnyDownloadsCompleted");
            }
        }

        /// <summary>
        /// Re-derives HasSearchResult from the tracked result collection. If the collection is
        /// emptied, the value becomes false, which can trigger the SearchNothingFound event.
        /// </summary>
        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<AlbumViewModel> observableCollection = sender as ObservableCollection<AlbumViewModel>;
            if (observableCollection != null)
            {
                HasSearchResult = observableCollection.Any();
            }
        }

        /// <summary>
        /// Keeps the album subscription pointed at the latest result model of the selected tab's
        /// search; the other search's are ignored. The old Albums handler is detached before the
        /// new one is attached. HasSearchResult is then re-read at once, because the new collection
        /// may already hold albums. The request flag is set to true only when that search is idle
        /// and has non-empty text.
        /// </summary>
        private void OnSearchViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SearchResultViewModel")
            {
                SearchViewModel searchViewModel = sender as SearchViewModel;
                if (_currentSearchResultViewModel == searchViewModel.SearchResultViewModel || searchViewModel != (SelectedTabIndex == 1 ? HistorySearchViewModel : WebSearchViewModel))
                {
                    return;
                }
                TrackSearchResult(searchViewModel.SearchResultViewModel);
                HasSearchResult = _currentSearchResultViewModel.Albums.Any();
                if (!searchViewModel.IsSearching && !string.IsNullOrEmpty(searchViewModel.SearchText))
                {
                    IsSearchRequestNotNull = true;
                    return;
                }
                IsSearchRequestNotNull = false;
            }
            else if (e.PropertyName == "IsSearching")
            {
                SearchViewModel searchViewModel = sender as SearchViewModel;
                if (searchViewModel != null && !searchViewModel.IsSearching && !string.IsNullOrEmpty(searchViewModel.SearchText))
                {
                    IsSearchRequestNotNull = true;
                }
                else
                {
                    IsSearchRequestNotNull = false;
                }
                // Needed even when IsSearchRequestNotNull did not change, since
                // WebSearchViewModel.IsSearching is itself an input to the visibility rule.
                UpdateIsGenresVisible();
            }
        }

        /// <summary>
        /// Points the album subscription at the given result model: the old Albums handler is
        /// detached before the new one is attached.
        /// </summary>
        private void TrackSearchResult(SearchResultViewModel searchResultViewModel)
        {
            _currentSearchResultViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
            _currentSearchResultViewModel = searchResultViewModel;
            _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;
        }

        /// <summary>
        /// This handler stays subscribed after the check ends, so any later HasUpdate change still
        /// reaches HasNewVersion.
        /// </summary>
        private void OnProgramUpdateCheckerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ProgramUpdateChecker programUpdateChecker = sender as ProgramUpdateChecker;
            if (programUpdateChecker != null)
            {
                if (e.PropertyName == "HasUpdate")
                {
                    HasNewVersion = programUpdateChecker.HasUpdate;
                }
            }
        }

        /// <summary>
        /// Completed and ErrorOccurred both end the check, so either one detaches both of these
        /// one-shot handlers, while the PropertyChanged handler remains.
        /// </summary>
        private void OnProgramUpdateCheckerCompleted(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
        }

        private void OnProgramUpdateCheckerErrorOccurred(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
        }

        /// <summary>
        /// Opens a new non-modal settings window on every execution, each bound to the same
        /// SettingsViewModel. Show returns immediately, so nothing here waits for the window to
        /// close.
        /// </summary>
        private void SwitchToSettingsCommandExecute()
        {
            new SaveSettingsView
            {
                MinWidth = 700,
                MinHeight = 350,
                DataContext = _settingsViewModel,
                ShowActivated = true
            }.Show();
        }

        /// <summary>
        /// Handles this view model's own SelectedTabIndex changes. These arrive before the setter's
        /// UpdateIsGenresVisible call.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // On a visit to the history tab while it still has no result model, the history search
            // runs first with a null parameter, before the flags below read that tab's albums.
            if (e.PropertyName == "SelectedTabIndex" && SelectedTabIndex == 1 && HistorySearchViewModel.SearchResultViewModel == null)
            {
                HistorySearchViewModel.SearchCommand.Execute(null);
            }
            if (e.PropertyName == "SelectedTabIndex")
            {
                switch (SelectedTabIndex)
                {
                    // Tab 0 is web search and tab 1 is history. The IsActive flags are swapped,
                    // HasSearchResult and IsSearchRequestNotNull are recomputed from the newly
                    // shown search and its albums become the tracked ones, so the nothing-found
                    // and genres logic follow the visible tab.
                    // Any other index leaves every flag as it was.
                    case 0:
                        {
                            WebSearchViewModel.IsActive = true;
                            HistorySearchViewModel.IsActive = false;
                            HasSearchResult = WebSearchViewModel.SearchResultViewModel.Albums.Any();
                            TrackSearchResult(WebSearchViewModel.SearchResultViewModel);
                            if (!WebSearchViewModel.IsSearching && !string.IsNullOrEmpty(WebSearchViewModel.SearchText))
                            {
                                IsSearchRequestNotNull = true;
                            }
                            else
                            {
                                IsSearchRequestNotNull = false;
                            }
                            break;
                        }
                    case 1:
                        {
                            WebSearchViewModel.IsActive = false;
                            HistorySearchViewModel.IsActive = true;
                            HasSearchResult = HistorySearchViewModel.SearchResultViewModel.Albums.Any();
                            TrackSearchResult(HistorySearchViewModel.SearchResultViewModel);
                            if (!HistorySearchViewModel.IsSearching && !string.IsNullOrEmpty(HistorySearchViewModel.SearchText))
                            {
                                IsSearchRequestNotNull = true;
                            }
                            else
                            {
                                IsSearchRequestNotNull = false;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The handlers are attached before CheckForUpdates is started, so that no notification
        /// from the check is missed.
        /// </summary>
        private void CheckForProgramUpdate()
        {
            _programUpdateChecker.Completed += OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred += OnProgramUpdateCheckerErrorOccurred;
            _programUpdateChecker.PropertyChanged += OnProgramUpdateCheckerPropertyChanged;

            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            // The stored Culture setting must be a valid IETF language tag; otherwise this lookup
            // throws and the constructor fails.
            CultureInfo cultureInfo = CultureInfo.GetCultureInfoByIetfLanguageTag(_userSettings.Culture);
            _programUpdateChecker.CheckForUpdates(version, cultureInfo);
        }

        /// <summary>
        /// Opens the update link through the shell and then records the click. If starting the
        /// process throws, the exception is discarded and no click event is recorded.
        /// </summary>
        private void GetUpdateExecute()
        {
            try
            {
                Process.Start(_programUpdateChecker.UpdateLink);
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.UpdateButtonClick);
            }
            catch (Exception)
            {

            }
        }

        private void BrowseWebsiteCommandExecute()
        {
            var value = _applicationContext.GlobalContext.TranslationManager.Translate("btnJarTooltip");
            Process.Start((string)value);
        }

        /// <summary>
        /// Both social commands hand a fixed address to the shell, which opens it with the system's
        /// default handler.
        /// </summary>
        private void FacebookCommandExecute()
        {
            Process.Start("http://www.facebook.com/SampleMusicApp");
        }

        private void TwitterCommandExecute()
        {
            Process.Start("https://twitter.com/SampleMusicApp");
        }

        /// <summary>
        /// Reports SearchNothingFound once per episode in which a finished, non-empty request yields no
        /// albums. For example, a search for "xyz" ends with no albums: IsSearchRequestNotNull
        /// becomes true while HasSearchResult stays false, so the event is sent and latched. The
        /// next search sets IsSearching, the request flag drops to false and the latch resets, so a
        /// second empty result is reported again.
        /// </summary>
        private void CollectNothingFoundEvent()
        {
            if (!HasSearchResult && IsSearchRequestNotNull)
            {
                if (!_isNothingFoundSent)
                {
                    _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchNothingFound);
                    _isNothingFoundSent = true;
                }
            }
            else
            {
                _isNothingFoundSent = false;
            }
        }

        /// <summary>
        /// Genres show only when all of these hold: tab 0 is selected, there is no update prompt,
        /// no results, the web search is idle, there is no finished non-empty request, and the
        /// checker reports available. The tab test comes first, so the rest is not evaluated on
        /// other tabs. The value is recomputed only when a setter or handler above calls this
        /// method; the checker's IsAvailable is read but never listened to.
        /// </summary>
        private void UpdateIsGenresVisible()
        {
            IsGenresVisible = SelectedTabIndex == 0 && HasNewVersion == false && HasSearchResult == false && WebSearchViewModel.IsSearching == false && IsSearchRequestNotNull == false && _applicationContext.SearchContext.LastFmAvailabilityChecker.IsAvailable;
        }
    }
}
