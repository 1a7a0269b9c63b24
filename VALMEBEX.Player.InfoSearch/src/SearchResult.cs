/*
 * Holds one search's state: results in an observable collection that listeners can watch, a
 * separate list of cached tracks, paging counters, and a per-key store where searchers keep their
 * own state between calls.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.InfoSearch
{
    public class SearchResult : ISearchResult
    {
        public SearchResult()
        {
            Results = new ObservableCollection<ITrack>();
            CachedTracks = new List<ITrack>();
            StateDictionary = new Dictionary<string, object>();
        }

        public ObservableCollection<ITrack> Results { get; private set; }
        public List<ITrack> CachedTracks { get; private set; }

        public int Page { get; set; }
        public int NextSearchIndex { get; set; }
        public IDictionary<string, object> StateDictionary { get; private set; }

        public object GetSearcherState(string key)
        {
            // Checking first makes a missing key return null instead of throwing; a key stored
            // with a null value also returns null.
            if (!StateDictionary.ContainsKey(key))
            {
                return null;
            }

            return StateDictionary[key];
        }

        public void SetSearcherState(string key, object state)
        {
            // Assigning through the indexer adds a new key or overwrites an existing one, so only
            // the latest state per key is kept.
            StateDictionary[key] = state;
        }
    }
}
