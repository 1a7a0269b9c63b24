/*
 * Searches track information. Each Initialize overload sets up a query, either by text, by artist
 * and album with that album's current tracks, or by artist and search type, and returns an
 * ISearchResult. Start and Stop run the search, and events report completion, cancellation or an
 * error.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IInfoSearcher
    {
        ISearchResult Initialize(string query, ISearchResult previousSearchResult = null);
        ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks);
        ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult = null);

        void Start();
        void Stop();

        bool IsSearching { get; }

        event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        event EventHandler Cancelled;
        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
    }
}
