/*
 * The tracks a search found, held in an observable collection, plus keyed state that searchers
 * store and read back.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface ISearchResult
    {
        ObservableCollection<ITrack> Results { get; }
        IDictionary<string, object> StateDictionary { get; }

        object GetSearcherState(string key);
        void SetSearcherState(string key, object state);
    }
}
