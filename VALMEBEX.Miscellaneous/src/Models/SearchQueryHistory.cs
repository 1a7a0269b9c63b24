/*
 * Keeps a back-and-forward history of searches, each one a query by artist, by album, by text, or
 * by nothing. _position counts steps back from the newest entry, so 0 means the newest entry is
 * current. GetPreviousQuery and GetNextQuery move that cursor. AppendQuery first drops every entry
 * newer than the cursor, then skips a query that equals the last one.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.Miscellaneous.Models
{
    public class SearchQueryHistory
    {
        public class SearchQuery
        {
            public Artist Artist { get; private set; }

            public Album Album { get; private set; }

            public string SearchText { get; private set; }
            
            /// <summary>
            /// Only the parameterless constructor sets this, and it is used when no artist, album
            /// or text was given.
            /// </summary>
            public bool IsEmpty { get; private set; }

            public SearchQuery()
            {
                IsEmpty = true;
            }
            public SearchQuery(string textToSearch)
            {
                SearchText = textToSearch;
            }
            public SearchQuery(Artist artistToSearch, string textToSearch)
            {
                Artist = artistToSearch;
                SearchText = textToSearch;
            }

            public SearchQuery(Album albumToSearch, string textToSearch)
            {
                Album = albumToSearch;
                SearchText = textToSearch;
            }
        }

        private List<SearchQuery> _history;
        private int _position;
        public SearchQueryHistory()
        {
            _history = new List<SearchQuery>();
            _position = 0;
        }

        /// <summary>
        /// HasNext means newer entries lie beyond the cursor, and HasPrevious means older ones do;
        /// with 3 entries and _position 0, HasPrevious is true and HasNext is false.
        /// </summary>
        public bool HasNext { get { return _position > 0; } }

        public bool HasPrevious { get { return _position < _history.Count - 1; } }

        public void AppendQuery(Artist artistToSearch, Album albumToSearch, string textToSearch)
        {
            ClearNextQueries();
            if (CompareWithLast(artistToSearch, albumToSearch, textToSearch))
                return;

            // An artist takes precedence over an album, so passing both stores only the artist
            // with the text.
            if (artistToSearch != null)
            {
                _history.Add(new SearchQuery(artistToSearch, textToSearch));
            }
            else if (albumToSearch != null)
            {
                _history.Add(new SearchQuery(albumToSearch, textToSearch));
            }
            else if(!string.IsNullOrEmpty(textToSearch))
            {
                _history.Add(new SearchQuery(textToSearch));
            }
            else
            {
                _history.Add(new SearchQuery());
            }
        }

        public SearchQuery GetPreviousQuery()
        {
            if (!HasPrevious)
                return null;
            _position++;
            // The index counts from the end: with 3 entries, moving _position from 0 to 1 returns
            // index 1, the second newest.
            return _history[_history.Count - _position - 1];
        }

        public SearchQuery GetNextQuery()
        {
            if (!HasNext)
                return null;
            _position--;
            return _history[_history.Count - _position - 1];
        }

        public void ClearNextQueries()
        {
            if (!HasNext)
                return;
            // Removes the _position newest entries; for example, 5 entries at _position 2 drops
            // indices 3 and 4, which makes the current entry the last one.
            _history.RemoveRange(_history.Count - _position, _position);
            _position = 0;
        }

        private bool CompareWithLast(Artist artistToSearch, Album albumToSearch, string textToSearch)
        {
            if (_history.Count == 0)
                return false;

            var lastQuery = _history[_history.Count - 1];
            if (artistToSearch != null)
            {
                return ReferenceEquals(lastQuery.Artist, artistToSearch) &&
                       string.Equals(lastQuery.SearchText, textToSearch, StringComparison.InvariantCultureIgnoreCase);
            }
            
            if (albumToSearch != null)
            {
                return ReferenceEquals(lastQuery.Album, albumToSearch) &&
                       string.Equals(lastQuery.SearchText, textToSearch, StringComparison.InvariantCultureIgnoreCase);
            }

            // A text-only query matches only a previous text-only entry with the same text,
            // ignoring case. Empty text never matches, so each repeated empty query is stored.
            return !string.IsNullOrEmpty(textToSearch) && lastQuery.Artist == null && lastQuery.Album == null &&
                   string.Equals(lastQuery.SearchText, textToSearch, StringComparison.InvariantCultureIgnoreCase);
        }

    }
}
