/*
 * Holds history search hits in an observable collection that a searcher fills while the caller
 * watches it. It also keeps a string-keyed bag where searchers store their own state between runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    class HistorySearchResult : ISearchResult
    {
        public HistorySearchResult()
        {
            Results = new ObservableCollection<ITrack>();
            StateDictionary = new Dictionary<string, object>();
        }
        public ObservableCollection<ITrack> Results { get; private set; }
        public IDictionary<string, object> StateDictionary { get; private set; }

        public object GetSearcherState(string key)
        {
            // A missing key gives null, the same as a key stored with a null value.
            if (StateDictionary.ContainsKey(key) == false)
            {
                return null;
            }
            return StateDictionary[key];
        }

        public void SetSearcherState(string key, object state)
        {
            StateDictionary[key] = state;
        }

        public int Page { get; private set; }
    }
}
