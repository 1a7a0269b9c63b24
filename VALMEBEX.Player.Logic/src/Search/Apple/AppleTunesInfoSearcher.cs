using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;
using WebContext = VALMEBEX.Miscellaneous.Tools.WebHelper.WebContext;

namespace VALMEBEX.Player.Logic.Search.Apple
{
    public class AppleTunesInfoSearcher : IInfoSearcher
    {
        #region Private fields

        // it`s appreciated that _jamLanguage is in contracted form (e.g. "en" instead of "en-US")
        private readonly string _jamLanguage;
        private readonly int _onePageResultsCount;

        private const string UserAgent = "iTunes/11.0.2 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

        private volatile bool _isSearching;

        private CancellationTokenSource _cancellationSource;
        private WebContext _webContext;
        private ISearchResult _searchResult;
        private AppleTunesTracksProvider _tracksProvider;

        private bool _isAlbumSearching;

        #endregion


        #region Constructors

        public AppleTunesInfoSearcher(string culture, int onePageResultsCount = 20) // it`s appreciated that culture is in contracted form (e.g. "en" instead of "en-US")
        {
            _jamLanguage = culture ?? "US";
            _onePageResultsCount = onePageResultsCount;

            _cancellationSource = null;
            _webContext = null;

            _isSearching = false;

            _tracksProvider = null;

            _isAlbumSearching = false;
        }

        #endregion


        #region IInfoSearcher members

        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            if (_isSearching)
                throw new Exception("Search is still in progress");

            if (previousSearchResult != null)
                CreateSearchResult(previousSearchResult);
            else
            {
                CreateSearchResult();
                _tracksProvider.Initialize(query, webContext: _webContext);
            }

            _isAlbumSearching = false;

            return _searchResult;
        }

        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks)
        {
            if (_isSearching)
                throw new Exception("Search is still in progress");

            CreateSearchResult();

            var countriesList = new List<string>();
            foreach (var track in currentAlbumTracks)
            {
                var appleTrack = track as AppleTunesTrack;
                if (appleTrack != null && !countriesList.Contains(appleTrack.Country))
                    countriesList.Add(appleTrack.Country);
            }

            var countries = countriesList.ToArray();
            if (countries.Length == 0)
                _tracksProvider = null;
            else
                _tracksProvider.Initialize(artist, album, countries, _webContext);

            _isAlbumSearching = true;

            return _searchResult;
        }

        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult)
        {
            return Initialize(artist, previousSearchResult);
        }

        public void Start()
        {
            if (_isSearching)
                throw new Exception("Search is still in progress");

            _isSearching = true;
            new TaskFactory(TaskScheduler.Default).StartNew(DoSearch, _cancellationSource.Token);
        }

        public void Stop()
        {
            if (_isSearching && _cancellationSource != null)
                _cancellationSource.Cancel();
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        // it`s appreciated that both callbacks will be called in backgroung threads
        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        #endregion


        #region Private methods

        private void CreateSearchResult(ISearchResult searchResult)
        {
            CreateSearchResultCommon();
            _tracksProvider = LoadTracksProviderFromSearcherState(searchResult);
            if (_tracksProvider == null)
            {
                _tracksProvider = new AppleTunesTracksProvider("en-US");
                SaveTracksProviderToSearcherState(searchResult);
            }
            _searchResult = searchResult;
        }

        private void CreateSearchResult() // search result that we create from scratch
        {
            CreateSearchResultCommon();
            _tracksProvider = new AppleTunesTracksProvider(_jamLanguage);
            _searchResult = new AppleTunesSearchResult(_cancellationSource, _webContext, _tracksProvider);// for Apple we use separate tracks provider for every page
            SaveTracksProviderToSearcherState(_searchResult);
        }

        private void SaveTracksProviderToSearcherState(ISearchResult sr)
        {
            sr.SetSearcherState(GetType().ToString() + "TrackProvider", _tracksProvider); // it`s appreciated that GetType().ToString() can possibly return different string for the same assembly (e.g. "Namespace.SomeType" and "Namespace.SomeType+")
        }

        private AppleTunesTracksProvider LoadTracksProviderFromSearcherState(ISearchResult sr)
        {
            return (AppleTunesTracksProvider)sr.GetSearcherState(GetType().ToString() + "TrackProvider"); // it`s appreciated that GetType().ToString() can possibly return different string for the same assembly (e.g. "Namespace.SomeType" and "Namespace.SomeType+")
        }

        private void CreateSearchResultCommon()
        {
            _cancellationSource = new CancellationTokenSource();

            _webContext = new WebContext
                              {
                                  UserAgent = UserAgent,
                                  Cancellation = _cancellationSource.Token
                              };
        }

        private void AddToSearchResult(ITrack track) // it`s appreciated that this method will be called in different threads (UI and background)
        {
            // do not add duplicate results
            if ((from existingTrack in _searchResult.Results.ToList()
                 where existingTrack.Duration == track.Duration && existingTrack.TrackName == track.TrackName
                 select existingTrack).Count() > 0)
                return;

            _searchResult.Results.Add(track);
        }

        private void DoSearch() // it`s appreciated that this method will be called in background thread
        {
            try
            {
                var completed = false;

                if (_tracksProvider != null)
                {
                    int trackIndex = 0; // it`s appreciated that we support index of int.MaxValue only
                    while (true)
                    {
                        if (_cancellationSource.IsCancellationRequested)
                            break;

                        AppleTunesTrack track;
                        if (!_tracksProvider.GetNextTrack(out track))
                        {
                            _cancellationSource.Dispose();
                            break;
                        }

                        AddToSearchResult(track);

                        if (!_isAlbumSearching) // we search one page at a moment only when searching by query, when selecting artist or album we know the countries list and take as many results as we can
                        {
                            trackIndex++;
                            if (trackIndex == _onePageResultsCount)
                            {
                                completed = true;
                                break;
                            }
                        }
                    }
                }

                _isSearching = false;
                if (_cancellationSource.IsCancellationRequested)
                    EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
                else
                    EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(completed));
            }
            catch (Exception error)
            {
                _isSearching = false;
                EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(error));
            }
        }

        #endregion
    }
}
