/*
 * Searches the tracks held in history storage for the words of a query, optionally joined by an
 * artist's words, and returns the matches in a result object. An Initialize overload stores the
 * query and artist and hands out a fresh, empty result. Start then runs the search on a background
 * task, which fills that same result's Results collection and raises Completed, Cancelled or
 * ErrorOccurred from the task. Stop clears the searching flag, cancels the token and raises
 * Cancelled at once. Initialize must come before Start, and it refuses while a search is running.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    public class HistoryInfoSearcher : IInfoSearcher
    {
        IHistoryStorage _historyStorage;
        string _query;
        string _artist;
        HistorySearchResult _searchResult;
        const int Timeout = 5000;
        CancellationTokenSource _cancellationTokenSource;
        object _lock = new object();

        public HistoryInfoSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }
            _historyStorage = storage;
            _searchResult = new HistorySearchResult();
        }

        public ISearchResult Initialize(string query, ISearchResult previousSearchResult)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryInfoSearcher IsSearching");
                }

                // Resets the artist so that words from an earlier artist search are not mixed into
                // this query.
                _query = query;
                _artist = string.Empty;
                _searchResult = new HistorySearchResult();
                return _searchResult;
            }
        }

        public ISearchResult Initialize(string artist, string query, IEnumerable<ITrack> currentAlbumTracks)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryInfoSearcher IsSearching");
                }
                _query = query;
                // An empty artist keeps whatever artist was stored before.
                if (!string.IsNullOrEmpty(artist))
                {
                    _artist = artist;
                }
                _searchResult = new HistorySearchResult();
                return _searchResult;
            }
        }

        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult)
        {
            throw new NotImplementedException();
        }

        public void Start()
        {
            // Each run gets a new token source, and the task is started with its token, so a Stop
            // before the task begins keeps the delegate from running.
            _cancellationTokenSource = new CancellationTokenSource();
            IsSearching = true;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    Search();
                    IsSearching = false;
                    NotifySearchCompleted();
                }
                catch (Exception exp)
                {
                    // An exception thrown after Stop was requested is reported as a cancellation
                    // rather than an error.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        IsSearching = false;
                        NotifyCancelled();
                    }
                    else
                    {
                        IsSearching = false;
                        NotifyErrorOccurred(exp);
                    }
                }
            }, _cancellationTokenSource.Token);
        }

        public void Stop() 
        {
            IsSearching = false;
            // Search itself does not check the token, so cancelling here affects only a task that
            // has not started yet.
            _cancellationTokenSource.Cancel();
            NotifyCancelled();
        }

        public bool IsSearching
        {
            get;
            private set;
        }

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        void NotifyCancelled()
        {
            Cancelled.Raise(this, null);
        }

        void NotifyErrorOccurred(Exception exception)
        {
            ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(exception));
        }

        void NotifySearchCompleted()
        {
            Completed.Raise(this, new InfoSearcherCompletedEventArgs(false));
        }

        void Search()
        {

            // With a non-empty query, a track is kept if any keyword occurs anywhere in its
            // artist, album or track name, ignoring case. For example, keywords love, song and
            // adele against a track named Love Story give a count of 1, so the track is added. An
            // empty query lists every stored track.
            if (!string.IsNullOrEmpty(_query))
            {
                var allStrings = SplitKeywordStringByWords(_query);
                if (!string.IsNullOrEmpty(_artist))
                {
                    allStrings.AddRange(SplitKeywordStringByWords(_artist));
                }
                foreach (var track in _historyStorage.Tracks)
                {
                    int count = 0;
                    foreach (string item in allStrings)
                    {
                        // Escaping makes each keyword match literally, so characters such as a dot
                        // or a parenthesis lose their regex meaning.
                        var pattern = Regex.Escape(item);
                        MatchCollection matchCollection;
                        if (!string.IsNullOrEmpty(track.ArtistName))
                        {
                            matchCollection = Regex.Matches(track.ArtistName, pattern, RegexOptions.IgnoreCase);
                            count += matchCollection.Count;
                        }
                        if (!string.IsNullOrEmpty(track.AlbumName))
                        {
                            matchCollection = Regex.Matches(track.AlbumName, pattern, RegexOptions.IgnoreCase);
                            count += matchCollection.Count;
                        }
                        if (!string.IsNullOrEmpty(track.TrackName))
                        {
                            matchCollection = Regex.Matches(track.TrackName, pattern, RegexOptions.IgnoreCase);
                            count += matchCollection.Count;
                        }
                    }
                    if (count > 0)
                    {
                        _searchResult.Results.Add(track);
                    }
                }
            }
            else
            {
                foreach (var track in _historyStorage.Tracks)
                {
                    _searchResult.Results.Add(track);
                }
            }
        }

        List<string> SplitKeywordStringByWords(string input)
        {
            // Each match is a run of non-whitespace plus any trailing spaces, and group 1 keeps
            // only the word, so '  rock  on ' yields rock and on. Input with no non-whitespace
            // character returns null rather than an empty list.
            MatchCollection matchCollection = Regex.Matches(input, @"(\S+)\s*");
            if (matchCollection.Count > 0)
            {
                var keys = new List<string>();
                foreach (Match match in matchCollection)
                {
                    keys.Add(match.Groups[1].Value);
                }
                return keys;
            }
            return null;
        }
    }
}
