/*
 * Turns typed text, a picked suggestion or a video page link into a search request queued on the
 * search context's info search controller. Each search creates one SearchResult that is shared by
 * the controller, a new SearchResultViewModel and the player's playlist iterator. When the result
 * view model asks for more, continue requests are queued one at a time until the controller
 * reports no more results. Started queries go into a query history that the previous and next
 * commands walk through, replaying entries without appending them again. In history mode a blank
 * query loads the whole history through the direct history search controller, and suggestions are
 * not used.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VALMEBEX.Miscellaneous;
using VALMEBEX.Player.Logic;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Playback;
using VALMEBEX.Player.Logic.Playback.Base;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Search.Requests;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Theme;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher;
using NLog;
using SearchQueryHistory = VALMEBEX.Miscellaneous.Models.SearchQueryHistory;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// This type of view model provides all the necessary infrastructure for
    /// performing a search.
    /// </summary>
    internal class SearchViewModel : UiSyncedViewModel
    {
        #region Nested types

        /// <summary>
        /// Describes a chunk's state - its text and its command.
        /// </summary>
        public class ChunkInfo : INotifyPropertyChanged
        {
            #region Fields

            /// <summary>
            /// Backing fields for the properties below. Each setter returns early on an equal
            /// value, so PropertyChanged fires only when a value really changes.
            /// </summary>
            private string _text;
            private ICommand _removeCommand;
            private ICommand _clickCommand;
            private string _removeButtonTooltip;
            private string _textTooltip;

            #endregion

            #region Properties

            /// <summary>
            /// Gets or sets a tooltip describing RemoveCommand 
            /// </summary>
            public string RemoveButtonTooltip {
                get { return _removeButtonTooltip; }
                set {
                    if (_removeButtonTooltip == value) {
                        return;
                    }
                    _removeButtonTooltip = value;
                    OnPropertyChanged("RemoveButtonTooltip");
                }
            }

            /// <summary>
            /// Gets or sets the tooltip for Text button
            /// </summary>
            public string TextTooltip {
                get { return _textTooltip; }
                set {
                    if (_textTooltip == value) {
                        return;
                    }
                    _textTooltip = value;
                    OnPropertyChanged("TextTooltip");
                }
            }

            /// <summary>
            /// Gets or sets the text.
            /// </summary>
            public string Text {
                get { return _text; }
                set {
                    if (_text == value) {
                        return;
                    }
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }

            /// <summary>
            /// Gets or sets the remove command.
            /// </summary>
            public ICommand RemoveCommand {
                get { return _removeCommand; }
                set {
                    if (_removeCommand == value) {
                        return;
                    }
                    _removeCommand = value;
                    OnPropertyChanged("RemoveCommand");
                }
            }

            /// <summary>
            /// Gets or sets the click command.
            /// </summary>
            public ICommand ClickCommand {
                get { return _clickCommand; }
                set {
                    if (_clickCommand == value) {
                        return;
                    }
                    _clickCommand = value;
                    OnPropertyChanged("ClickCommand");
                }
            }
            #endregion

            #region Events

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion

            #region Methods

            /// <summary>
            /// Raised when PropertyChanged should be raised.
            /// </summary>
            /// <param name="propertyName">Name of the property.</param>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                // The delegate is copied to a local first, so a handler that unsubscribes between
                // the null check and the call cannot cause a null invocation.
                var handler = PropertyChanged;
                if (handler != null) {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            #endregion
        }
        #endregion

        #region Static Fields

        /// <summary>
        /// One logger shared by all instances. Only the info search controller error handler writes
        /// to it.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Back and forward list of queries. StartSearch and ClearSearch append to it, and the
        /// previous and next commands move through it without appending.
        /// </summary>
        private SearchQueryHistory _searchQueryHistory;

        private DelegateCommand _previousSearchCommand;
        private DelegateCommand _nextSearchCommand;
        private DelegateCommand _clearAllChunksCommand;
        private DelegateCommand<string> _searchCommand;
        private DelegateCommand<string> _suggestCommand;
        private SearchResultViewModel _searchResultViewModel;
        private ObservableCollection<string> _suggestionsToHighlight;
        /// <summary>
        /// One collection instance that every SearchResultViewModel built in StartSearch receives.
        /// GenerateTextHighlights refills it in place, so the view models keep the same reference.
        /// </summary>
        private ObservableCollection<string> _wordsToHighlight;
        private string _searchText;
        /// <summary>
        /// The SearchText recorded on the previous call to CheckIfSearchTheSame. It is untrimmed
        /// and can be null.
        /// </summary>
        private string _previousSearchText;
        /// <summary>
        /// Time of the last StartSearch that got past the throttle. It starts at DateTime.MinValue,
        /// so the first search is never throttled.
        /// </summary>
        private DateTime _previousSearchTime;
        private VALMEBEX.Player.UI.Contexts.IApplicationContext _applicationContext;
        private VALMEBEX.Player.UI.Contexts.ISearchContext _searchContext;
        private bool _hasPreviousSearch;
        private bool _hasNextSearch;
        private bool _isSearching;
        private bool _isHistorySearch;
        private bool _isActive;
        /// <summary>
        /// Set on the first repeated query. After that RunNetworkDiagnostics returns at once for
        /// the life of this instance.
        /// </summary>
        private bool _isNetworkDiagnosticsRun;
        /// <summary>
        /// The single outstanding continue request. While it is non-null, TryContinueSearch queues
        /// nothing.
        /// </summary>
        private ContinueSearchRequest _continueSearchRequest;
        /// <summary>
        /// Result of the latest search, shared with the controller, the result view model and the
        /// playlist iterator.
        /// </summary>
        private SearchResult _searchResult;
        /// <summary>
        /// The current first-page request. Its callbacks are honored only while it is still this
        /// field's value.
        /// </summary>
        private GeneralSearchRequest _generalSearchRequest;
        private DirectHistorySearchController _directHistorySearchController;
        /// <summary>
        /// Parameter of the last search command. A non-null value selects the top-artist-tracks
        /// request types and is stored in history as the artist's name.
        /// </summary>
        private string _suggestionString;
        private Object _thisLock = new Object();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchViewModel"/> class.
        /// </summary>
        /// <param name="applicationContext">The application context.</param>
        /// <param name="searchContext">The search context.</param>
        /// <param name="isHistorySearch">if set to <c>true</c> the search is performed in the history.</param>
        public SearchViewModel(VALMEBEX.Player.UI.Contexts.IApplicationContext applicationContext,
                               VALMEBEX.Player.UI.Contexts.ISearchContext searchContext,
                               bool isHistorySearch = false)
            : base(
                applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null) {
                throw new ArgumentNullException("applicationContext");
            }
            _applicationContext = applicationContext;

            if (searchContext == null) {
                throw new ArgumentNullException("searchContext");
            }

            // Assigned through the property, not the field, so that the setter subscribes to the
            // info search controller's ErrorOccurred.
            SearchContext = searchContext;

            _directHistorySearchController = _applicationContext.HistoryContext.DirectHistorySearchController;
            _searchQueryHistory = new SearchQueryHistory();
            SubSearchChunks = new ObservableCollection<ChunkInfo>();
            _isHistorySearch = isHistorySearch;
            // History-mode screens never listen to the suggestor, so their SuggestionViewModels
            // stay empty.
            if (!_isHistorySearch) {
                SearchContext.Suggestor.Suggestions.CollectionChanged +=
                    OnSuggestionsCollectionChanged;
            }

            SuggestionViewModels = new ObservableCollection<SuggestionViewModel>();


            // In history mode SearchResultViewModel stays null until the first StartSearch builds
            // one.
            if (!_isHistorySearch) {
                SearchResultViewModel = new SearchResultViewModel(_applicationContext, new SearchResult(), null,
                                                                  _isHistorySearch);
            }

            // Every StopSearchController message on the global mediator is routed to
            // StopSearchController below.
            VALMEBEX.Miscellaneous.Tools.Mediator<ApplicationGlobalMessage>.Instance.Register(StopSearchController,
                                                            ApplicationGlobalMessage.StopSearchController);
            _wordsToHighlight = new ObservableCollection<string>();
            _previousSearchTime = DateTime.MinValue;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance is currently searching.
        /// </summary>
        /// <value>
        /// An instance of <see cref="System.Boolean"/> that represents whether this instance is currently searching.
        /// </value>
        public bool IsSearching {
            get {
                return _isSearching;
            }
            private set {
                if (_isSearching == value) {
                    return;
                }
                _isSearching = value;
                NotifyPropertyChanged("IsSearching");
            }
        }

        public bool IsActive {
            get { return _isActive; }
            set {
                if (_isActive == value) {
                    return;
                }
                _isActive = value;
                // Activating a screen points the player's shared iterator at this screen's latest
                // result. Deactivating it changes nothing, because UpdatePlaylistIterator checks
                // IsActive.
                UpdatePlaylistIterator();
                NotifyPropertyChanged("IsActive");
            }
        }

        public bool HasPreviousSearch {
            get { return _hasPreviousSearch; }
            private set {
                if (_hasPreviousSearch == value) {
                    return;
                }
                _hasPreviousSearch = value;
                NotifyPropertyChanged("HasPreviousSearch");
            }
        }

        public bool HasNextSearch {
            get { return _hasNextSearch; }
            private set {
                if (_hasNextSearch == value) {
                    return;
                }
                _hasNextSearch = value;
                NotifyPropertyChanged("HasNextSearch");
            }
        }

        public ObservableCollection<SuggestionViewModel> SuggestionViewModels { get; private set; }

        /// <summary>
        /// Gets or sets the search context.
        /// </summary>
        /// <value>
        /// The search context that provides the suggestor and the search controller.
        /// </value>
        private VALMEBEX.Player.UI.Contexts.ISearchContext SearchContext {
            get {
                return _searchContext;
            }
            set {
                if (value == _searchContext) {
                    return;
                }

                // Unhooks from the old controller before the context is replaced, so errors from
                // the old context stop reaching this view model.
                if (_searchContext != null && _searchContext.InfoSearchController != null) {
                    _searchContext.InfoSearchController.ErrorOccurred -= OnInfoSearchControllerErrorOccurred;
                }

                _searchContext = value;
                // The controller may be null. StartSearch, TryContinueSearch, ClearSearch and
                // RestoreSearchQuery check for that before using it.
                if (_searchContext.InfoSearchController != null) {
                    _searchContext.InfoSearchController.ErrorOccurred += OnInfoSearchControllerErrorOccurred;
                }

                NotifyPropertyChanged("SearchContext");
            }
        }

        /// <summary>
        /// Gets or sets the search result view model.
        /// </summary>
        /// <value>
        /// An instance of <see cref="SearchResultViewModel"/> that represents the albums found.
        /// </value>
        public SearchResultViewModel SearchResultViewModel {
            get {
                return _searchResultViewModel;
            }
            set {
                if (_searchResultViewModel == value) {
                    return;
                }
                // The PropertyChanged handler moves to the new result view model. Only the current
                // one can then trigger TryContinueSearch.
                if (_searchResultViewModel != null) {
                    _searchResultViewModel.PropertyChanged -= OnSearchResultViewModelPropertyChanged;
                }
                _searchResultViewModel = value;
                if (_searchResultViewModel != null) {
                    _searchResultViewModel.PropertyChanged += OnSearchResultViewModelPropertyChanged;
                }
                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        /// <value>
        /// An instance of <see cref="System.String"/> that represents the text that will be used for searching artists, albums and tracks.
        /// </value>
        public string SearchText {
            get {
                return _searchText;
            }
            set {
                if (_searchText == value) {
                    return;
                }
                _searchText = value;
                NotifyPropertyChanged("SearchText");
            }
        }

        /// <summary>
        /// Gets or sets the sub search matches.
        /// </summary>
        /// <value>
        /// An instance of <see cref="ObservableCollection{ChunkInfo}"/> that represents the sub search matches.
        /// </value>
        public ObservableCollection<ChunkInfo> SubSearchChunks { get; private set; }

        #endregion

        #region Commands

        #region SuggestCommand

        /// <summary>
        /// Gets the Suggest Command.
        /// </summary>
        /// <value>
        /// An instance of <see cref="DelegateCommand{String}"/> that performs a search of artists that might be matching the specified search string.
        /// </value>
        public ICommand SuggestCommand {
            get {
                // Created on first use and cached. Outside history mode the typed text goes to the
                // suggestor, and its changes come back through OnSuggestionsCollectionChanged.
                if (_suggestCommand == null) {
                    _suggestCommand = new DelegateCommand<string>
                                          (s => {
                                              if (!_isHistorySearch)
                                                  SearchContext.Suggestor.UpdateSuggestions(s);
                                          });
                }
                return _suggestCommand;
            }
        }

        #endregion

        #region SearchCommand

        /// <summary>
        /// Gets the Search Command.
        /// </summary>
        /// <value>
        /// An instance of <see cref="DelegateCommand{String}"/> that performs full search (allbums and tracks) by artist or search string.
        /// </value>
        public ICommand SearchCommand {
            get {
                if (_searchCommand == null) {
                    // The command parameter becomes _suggestionString. Executing with an artist
                    // name therefore starts a top-artist-tracks search, and executing with no
                    // parameter starts a plain text search.
                    _searchCommand = new DelegateCommand<string>(SearchExecute);
                }
                return _searchCommand;
            }
        }

        #endregion

        #region PreviousSearchCommand

        /// <summary>
        /// Gets the Previous Search Command.
        /// </summary>
        /// <value>
        /// An instance of <see cref="DelegateCommand"/> that performs a search using the previous search text.
        /// </value>
        public ICommand PreviousSearchCommand {
            get {
                if (_previousSearchCommand == null) {
                    _previousSearchCommand = new DelegateCommand(PreviousSearchExecute);
                }
                return _previousSearchCommand;
            }
        }

        #endregion

        #region NextSearchCommand

        /// <summary>
        /// Gets the Next Search Command.
        /// </summary>
        /// <value>
        /// An instance of <see cref="DelegateCommand"/> that performs a search using the next search text. The next search text becomes valid only after executing the PreviousSearchCommand.
        /// </value>
        public ICommand NextSearchCommand {
            get {
                if (_nextSearchCommand == null) {
                    _nextSearchCommand = new DelegateCommand(NextSearchExecute);
                }
                return _nextSearchCommand;
            }
        }

        #endregion

        #region ClearAllChunksCommand

        /// <summary>
        /// Gets the Clear All Chunks Command.
        /// </summary>
        /// <value>
        /// An instance of <see cref="DelegateCommand"/> that clears the search text and the search results.
        /// </value>
        public ICommand ClearAllChunksCommand {
            get {
                if (_clearAllChunksCommand == null) {
                    _clearAllChunksCommand = new DelegateCommand(ClearAllChunksExecute);
                }
                return _clearAllChunksCommand;
            }
        }

        #endregion

        #endregion

        #region Events

        private void OnSearchResultViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsNeedContinueSearching is relevant here. TryContinueSearch checks every other
            // condition itself.
            if (e.PropertyName == "IsNeedContinueSearching") {
                TryContinueSearch();
            }
        }

        #endregion

        #region Command execute methods

        /// <summary>
        /// Is used by SearchCommand to perform search execution.
        /// </summary>
        private void SearchExecute(string suggestionString = null)
        {
            // Stored before StartSearch because the request type, the history entry and the album
            // flags all read it.
            _suggestionString = suggestionString;
            StartSearch();
        }

        /// <summary>
        /// Starts search.
        /// </summary>
        /// <param name="appendToHistory">if <c>true</c> [append to history].</param>
        private void StartSearch(bool appendToHistory = true)
        {
            // Throttle: a call within one second of the last accepted one is dropped, and this
            // includes history navigation. Example: calls at 10.0 s and 10.6 s run only the first,
            // while a call at 11.2 s runs. The timestamp moves only for accepted calls.
            if (DateTime.Now - _previousSearchTime < TimeSpan.FromSeconds(1)) {
                return;
            }

            _previousSearchTime = DateTime.Now;

            // CheckIfSearchTheSame also records the current text, so it must run on every accepted
            // call. Outside history mode a repeated query triggers the one-time diagnostics. A
            // repeat is dropped while the first search is still running, but runs again once it
            // has finished.
            if (CheckIfSearchTheSame()) {
                if (!_isHistorySearch) {
                    RunNetworkDiagnostics();
                }
                if (IsSearching) {
                    return;
                }
            }

            // A blank query in history mode loads the full history. A new result goes to the
            // direct history search controller unless that controller is still initializing. The
            // method then returns before the info search controller is used.
            if (String.IsNullOrWhiteSpace(SearchText)) {
                if (_isHistorySearch) {
                    if (_directHistorySearchController.IsInitializing) {
                        return;
                    }
                    SearchText = string.Empty;
                    GenerateTextHighlights(SearchText);
                    _searchResult = new SearchResult();
                    SearchResultViewModel = new SearchResultViewModel(_applicationContext, _searchResult,
                                                                      _wordsToHighlight, _isHistorySearch);
                    _directHistorySearchController.Initialize(_searchResult);
                    InitializePlaylistIterator(_searchResult);
                    return;
                }
                else {
                    // Outside history mode a blank query still resets the controller and the
                    // results below. It queues no request and adds no history entry.
                    appendToHistory = false;
                    SearchText = string.Empty;
                }
            }


            // With no controller, nothing is reset, IsSearching stays as it was and the history
            // buttons are not updated.
            if (SearchContext.InfoSearchController == null)
                return;

            // Reset comes first, then one new result object goes to the controller, the iterator
            // and a new result view model, so all three show the same search.
            SearchContext.InfoSearchController.Reset();
            GenerateTextHighlights(SearchText);

            _searchResult = new SearchResult();
            SearchContext.InfoSearchController.Initialize(_searchResult);
            InitializePlaylistIterator(_searchResult);
            SearchResultViewModel = new SearchResultViewModel(_applicationContext, _searchResult,
                                                              _wordsToHighlight, _isHistorySearch);
            // Album additions are watched so that each album's artist top-albums request can start
            // a new search.
            SearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;
            // Passing the field itself always matches, so this detaches the previous first-page
            // request, if any, and clears IsSearching. Late events from that request are then
            // ignored.
            FinalizeGeneralSearchRequest(_generalSearchRequest);

            if (!string.IsNullOrEmpty(SearchText)) {
                // A recognized video link takes priority over a suggestion. It yields a
                // YoutubeUrlSearchRequest with an empty Query and the extracted id.
                string videoId = YoutubeVideoPageUrlRecognizer.Recognize(SearchText);
                if (!string.IsNullOrEmpty(videoId)) {
                    _generalSearchRequest = new YoutubeUrlSearchRequest {Query = String.Empty, VideoId = videoId};
                }
                else if (string.IsNullOrEmpty(_suggestionString)) {
                    _generalSearchRequest = new GeneralSearchRequest {Query = SearchText};
                }
                else {
                    _generalSearchRequest = new TopArtistTracksSearchRequest {Query = SearchText};
                }
                // All four outcomes lead to FinalizeGeneralSearchRequest, so IsSearching stays
                // true only until one of them arrives.
                _generalSearchRequest.Completed += OnGeneralSearchRequestCompleted;
                _generalSearchRequest.Cancelled += OnGeneralSearchRequestCancelled;
                _generalSearchRequest.Dequeued += OnGeneralSearchRequestDequeued;
                _generalSearchRequest.ErrorOccurred += OnGeneralSearchRequestErrorOccurred;
                SearchContext.InfoSearchController.Enqueue(_generalSearchRequest);
                IsSearching = true;

                if (appendToHistory) {
                    // When history has no earlier entry, an empty entry goes in first, giving the
                    // first real query somewhere to go back to. Restoring that empty entry shows
                    // an empty result.
                    if (!_searchQueryHistory.HasPrevious) {
                        _searchQueryHistory.AppendQuery(null, null, null); // virtual query
                    }
                    if (_suggestionString != null) {
                        // unknown Artist, only Name is available
                        VALMEBEX.Miscellaneous.Models.Artist artist = new VALMEBEX.Miscellaneous.Models.Artist(new VALMEBEX.Miscellaneous.Interface.Artist(_suggestionString));
                        // The artist's name is read back by RestoreSearchQuery to rebuild
                        // _suggestionString, so replaying the entry repeats the top-artist-tracks
                        // search.
                        _searchQueryHistory.AppendQuery(artist, null, SearchText);
                    }
                    else {
                        _searchQueryHistory.AppendQuery(null, null, SearchText);
                    }
                }

                // Exactly one usage event is sent per queued request: a link search with no text,
                // a plain search with its text, or a history search with its text.
                if (!_isHistorySearch) {
                    if (!string.IsNullOrEmpty(videoId)) {
                        _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.SearchYoutubeUrl);
                    }
                    else {
                        _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.Search, SearchText);
                    }
                }
                else {
                    _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.SearchInHistory, SearchText);
                }
            }

            // Also runs for a blank query outside history mode, which queues nothing.
            UpdateHistorySearchButtonsState();
        }

        /// <summary>
        /// Sends one report per instance with the current result's counts, then hands the collector
        /// to the pinger. Example: 3 albums holding 27 tracks in total give "ac=3&amp;tc=27". With
        /// no result yet, both counts are 0.
        /// </summary>
        private void RunNetworkDiagnostics()
        {
            if (_isNetworkDiagnosticsRun) {
                return;
            }
            _isNetworkDiagnosticsRun = true;
            int albumsCount = 0;
            int tracksCount = 0;
            if (_searchResult != null) {
                albumsCount = _searchResult.Albums.Count;
                tracksCount = _searchResult.Albums.Sum(x => x.Tracks.Count);
            }
            string properties = string.Format("ac={0}&tc={1}", albumsCount, tracksCount);
            _applicationContext.StatisticsContext.Collector.CollectEvent(
                SCollector.EventType.NetworkDiagnosticsOnSearch, properties);
            SCollector.DiagnosticResourcePinger.DiagnoseAndReport(
                _applicationContext.StatisticsContext.Collector);
        }

        /// <summary>
        /// Checks if search query is the same as previous.
        /// </summary>
        /// <returns>true if search text is the same as previous</returns>
        private bool CheckIfSearchTheSame()
        {
            // The recorded text is compared with the current text trimmed of spaces, ignoring
            // case. Example: a recorded "Queen" matches a current " queen ". A null on either side
            // counts as different.
            bool isSearchTheSame = _previousSearchText != null &&
                                   _searchText != null &&
                                   _previousSearchText.Equals(_searchText.Trim(' '),
                                                              StringComparison.InvariantCultureIgnoreCase);
            _previousSearchText = _searchText;
            return isSearchTheSame;
        }

        private void GenerateTextHighlights(string searchText)
        {
            // The collection is cleared and refilled in place rather than replaced, because result
            // view models already hold this instance.
            _wordsToHighlight.Clear();

            var matchesFromText = ExtractWordsToHighlight(searchText);
            foreach (string match in matchesFromText) {
                _wordsToHighlight.Add(match);
            }
        }

        #endregion

        #region InfoSearchController callbacks

        private void OnInfoSearchControllerErrorOccurred(Exception exception)
        {
            // A controller-level error only ends the searching state and is logged. No request
            // field is cleared here.
            IsSearching = false;
            _logger.Error("Exception in InfoSearchController: \"{0}\"", exception.Message);
        }

        #endregion

        #region generalSearchRequest callbacks

        private void OnGeneralSearchRequestCompleted(
            SearchRequest searchRequest,
            bool hasMoreResults)
        {
            // Finalizing first sets IsSearching to false, which TryContinueSearch requires.
            // hasMoreResults decides whether any continue request may follow.
            FinalizeGeneralSearchRequest(searchRequest);
            SearchResultViewModel.CanContinueSearch = hasMoreResults;
            TryContinueSearch();
        }

        private void TryContinueSearch()
        {
            // Every condition must hold: not history mode, a result view model that wants more and
            // can have more, no first-page search running, a controller, no continue request
            // already out, and at least one album. The last two keep at most one continue request
            // queued and none for an empty result.
            if (!_isHistorySearch &&
                SearchResultViewModel != null &&
                SearchResultViewModel.IsNeedContinueSearching &&
                SearchResultViewModel.CanContinueSearch &&
                !IsSearching &&
                SearchContext.InfoSearchController != null &&
                _continueSearchRequest == null &&
                SearchResultViewModel.Albums.Count > 0) {
                // The continue request matches the first request: a search started from a
                // suggestion continues with the top-artist-tracks type.
                if (string.IsNullOrEmpty(_suggestionString)) {
                    _continueSearchRequest = new ContinueSearchRequest();
                }
                else {
                    _continueSearchRequest = new TopArtistTracksContinueSearchRequest();
                }
                SubscribeToContinueSearchRequest();
                SearchContext.InfoSearchController.Enqueue(_continueSearchRequest, true);

                _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.SearchContinued);
            }
        }

        private void OnGeneralSearchRequestCancelled(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestDequeued(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void FinalizeGeneralSearchRequest(SearchRequest searchRequest)
        {
            // Events from a request that has already been replaced are ignored, so they cannot
            // clear a newer search's state. Called with null when there is no request, this check
            // passes and the inner null check turns the call into a no-op.
            if (_generalSearchRequest != searchRequest) {
                return;
            }

            lock (_thisLock) {
                // Handlers are detached before the field is cleared. A second event from the same
                // request then fails the check above.
                if (_generalSearchRequest != null) {
                    _generalSearchRequest.Completed -= OnGeneralSearchRequestCompleted;
                    _generalSearchRequest.Cancelled -= OnGeneralSearchRequestCancelled;
                    _generalSearchRequest.Dequeued -= OnGeneralSearchRequestDequeued;
                    _generalSearchRequest.ErrorOccurred -= OnGeneralSearchRequestErrorOccurred;
                    IsSearching = false;
                    _generalSearchRequest = null;
                }
            }
        }
        #endregion

        private void UpdateHistorySearchButtonsState()
        {
            // Copies the history's position into the properties bound to the back and forward
            // buttons.
            HasPreviousSearch = _searchQueryHistory.HasPrevious;
            HasNextSearch = _searchQueryHistory.HasNext;
        }

        private void ClearAllChunksExecute()
        {
            ClearSearch();
        }

        /// <summary>
        /// Empties the text. History mode then reloads the whole history through StartSearch
        /// without appending, and other modes reset the controller and show an empty result.
        /// </summary>
        private void ClearSearch(bool appendToHistory = true)
        {
            SearchText = string.Empty;
            if (_isHistorySearch) {
                StartSearch(false);
            }
            else {
                if (SearchContext.InfoSearchController != null) {
                    SearchContext.InfoSearchController.Reset();
                }
                SearchResult searchResult = new SearchResult();
                SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null,
                                                                  _isHistorySearch);
            }
            IsSearching = false;

            // An empty entry is appended, so going back from the cleared screen restores the query
            // that was shown before.
            if (appendToHistory) {
                _searchQueryHistory.AppendQuery(null, null, null);
                UpdateHistorySearchButtonsState();
            }
        }

        /// <summary>
        /// Moves back one entry and replays it without appending, so walking the history does not
        /// grow it. The replay is still subject to the one-second throttle in StartSearch.
        /// </summary>
        private void PreviousSearchExecute()
        {
            SearchQueryHistory.SearchQuery query = _searchQueryHistory.GetPreviousQuery();
            if (query != null) {
                RestoreSearchQuery(query);
                StartSearch(false);
            }
            UpdateHistorySearchButtonsState();
        }

        private void NextSearchExecute()
        {
            // Moves forward one entry and replays it without appending. A null query means there
            // is nothing ahead, so only the button state is refreshed.
            SearchQueryHistory.SearchQuery query = _searchQueryHistory.GetNextQuery();
            if (query != null) {
                RestoreSearchQuery(query);
                StartSearch(false);
                UpdateHistorySearchButtonsState();
            }
            UpdateHistorySearchButtonsState();
        }

        private void RestoreSearchQuery(SearchQueryHistory.SearchQuery search)
        {
            // Text and suggestion string are cleared first, so nothing from the current query
            // carries over into the restored one.
            SearchText = string.Empty;
            _suggestionString = null;

            // An empty entry, either the first placeholder or one from ClearSearch, resets to an
            // empty result. StartSearch then sees blank text.
            if (String.IsNullOrEmpty(search.SearchText)) {
                    if (SearchContext.InfoSearchController != null) {
                        SearchContext.InfoSearchController.Reset();
                    }
                    SearchResult searchResult = new SearchResult();
                    SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null,
                                                                      _isHistorySearch);
            }
            else {
                SearchText = search.SearchText;
                if (search.Artist != null) {
                    // Restoring the artist name makes the replay use the top-artist-tracks request
                    // types again.
                    _suggestionString = search.Artist.Name;
                }
            }
        }


        private void OnContinueSearchRequestCompleted(
            SearchRequest searchRequest,
            bool hasMoreResults)
        {
            // The request is unhooked, the more-results flag is recorded and the slot is freed
            // before retrying, because TryContinueSearch refuses while _continueSearchRequest is
            // set. This chains requests until no more results exist or the view model stops
            // asking.
            UnsubscribeFromContinueSearchRequest();
            SearchResultViewModel.CanContinueSearch = hasMoreResults;
            _continueSearchRequest = null;
            TryContinueSearch();
        }

        private void OnContinueSearchRequestErrorOccured(SearchRequest searchRequest, Exception exception)
        {
            // Errors, cancellation and dequeueing free the slot without retrying. A later
            // IsNeedContinueSearching change can queue a new request.
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void OnContinueSearchRequestCancelled(SearchRequest searchRequestt)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void OnContinueSearchRequestDequeued(SearchRequest searchRequest)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void SubscribeToContinueSearchRequest()
        {
            // Handlers attach to the request currently in the field. Each handler unsubscribes
            // before clearing the field, because UnsubscribeFromContinueSearchRequest reads the
            // field.
            _continueSearchRequest.Completed += OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued += OnContinueSearchRequestDequeued;
            _continueSearchRequest.Cancelled += OnContinueSearchRequestCancelled;
            _continueSearchRequest.ErrorOccurred += OnContinueSearchRequestErrorOccured;
        }

        private void UnsubscribeFromContinueSearchRequest()
        {
            _continueSearchRequest.Cancelled -= OnContinueSearchRequestCancelled;
            _continueSearchRequest.Completed -= OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued -= OnContinueSearchRequestDequeued;
            _continueSearchRequest.ErrorOccurred -= OnContinueSearchRequestErrorOccured;
        }

        private void UpdatePlaylistIterator()
        {
            // Only the active screen takes over the player's iterator, and only once it has a
            // result.
            if (IsActive && _searchResult != null) {
                InitializePlaylistIterator(_searchResult);
            }
        }

        private void StopSearchController(object obj)
        {
            // The message argument is not read. Every such message cancels all content loads.
            _applicationContext.DownloadContext.ContentLoadController.CancellAll();
        }

        private System.Collections.IList ExtractWordsToHighlight(string query)
        {
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
            // Each run of non-whitespace characters becomes one highlight word. Example: "  deep
            // purple " gives "deep" and "purple". An all-blank query gives no words.
            MatchCollection matches = Regex.Matches(query, @"(\S+)\s*");
            if (matches.Count > 0)
            {
                foreach (Match m in matches)
                {
                    ret.Add(m.Groups[1].Value);
                }
            }
            return ret;
        }

        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions are handled. Each new album view model gets the top-albums handler,
            // and it offers that action unless its artist is the one already searched by
            // suggestion.
            if (e.Action == NotifyCollectionChangedAction.Add) {
                foreach (object item in e.NewItems) {
                    var albumViewModel = item as AlbumViewModel;
                    if (albumViewModel != null) {
                        albumViewModel.ArtistTopAlbumsRequested += OnAlbumViewModelArtistTopAlbumsRequested;
                        if (albumViewModel.ArtistName != _suggestionString) {
                            albumViewModel.SearchArtistTopAlbumsAvailable = true;
                        }
                    }
                }
            }
        }

        private void OnAlbumViewModelArtistTopAlbumsRequested(object sender, EventArgs e)
        {
            var albumViewModel = sender as AlbumViewModel;
            if (albumViewModel != null) {
                // Sets the text, then runs the search command with the artist name as its
                // parameter, so a top-artist-tracks search starts, subject to the one-second
                // throttle.
                SearchText = albumViewModel.ArtistName;
                SearchCommand.Execute(albumViewModel.ArtistName);
            }
        }

        private void InitializePlaylistIterator(SearchResult searchResult)
        {
            // The player holds one iterator. An existing SearchResultPlaylistIterator is reused,
            // any other kind is replaced by a new one, and the iterator is then pointed at the
            // given result.
            var iterator = _applicationContext.PlaybackContext.Player.PlaylistIterator as SearchResultPlaylistIterator;
            if (iterator == null) {
                iterator = new SearchResultPlaylistIterator();
                _applicationContext.PlaybackContext.Player.PlaylistIterator = iterator;
            }

            iterator.Initialize(searchResult);
        }

        private void OnSuggestionsCollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            var suggestions = sender as ObservableCollection<Suggestion>;
            // Ignores events from any collection other than the current suggestor's suggestions.
            if (suggestions == null || suggestions != SearchContext.Suggestor.Suggestions) {
                return;
            }

            // Suggestion changes that arrive while a search runs are dropped and not replayed
            // later, so they never appear over new results.
            if (IsSearching) {
                return;
            }

            // Only Add and Reset are mirrored. Other actions, such as Remove, leave
            // SuggestionViewModels unchanged.
            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Add) {
                foreach (Suggestion suggestion in notifyCollectionChangedEventArgs.NewItems) {
                    SuggestionViewModels.Add(new SuggestionViewModel(suggestion));
                }
            }
            else if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Reset) {
                SuggestionViewModels.Clear();
            }
        }
    }
}
