/*
 * Holds what one search shares: the observable list that receives tracks, the cancellation source
 * and web context made by the searcher, and a string-keyed state store where the searcher keeps
 * its tracks provider so a later search can reuse it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using VALMEBEX.Player.PluginCommons;
using WebContext = VALMEBEX.Miscellaneous.Tools.WebHelper.WebContext;

namespace VALMEBEX.Player.Logic.Search.Apple
{
    public class AppleTunesSearchResult : ISearchResult
    {
        #region Constructors

        public AppleTunesSearchResult(CancellationTokenSource cancellationSource, WebContext webContext, AppleTunesTracksProvider tracksProvider)
        {
            Results = new ObservableCollection<ITrack>();
            CancellationSource = cancellationSource;
            WebContext = webContext;

            StateDictionary = new Dictionary<string, object>();
            // Seeds the state store with the provider under a key built from this class's own type
            // name.
            StateDictionary[GetType().ToString() + "TrackProvider"] = tracksProvider;
        }

        #endregion


        #region ISearchResult members

        public ObservableCollection<ITrack> Results { get; private set; }
        public CancellationTokenSource CancellationSource { get; private set; }
        public WebContext WebContext { get; private set; }
        public int Page { get; set; }
        public IDictionary<string, object> StateDictionary { get; private set; }

        /// <summary>
        /// A key that is absent returns null instead of throwing, and callers read null as "no
        /// saved state".
        /// </summary>
        public object GetSearcherState(string key)
        {
            if (!StateDictionary.ContainsKey(key))
                return null;
            return StateDictionary[key];
        }

        public void SetSearcherState(string key, object state)
        {
            StateDictionary[key] = state;
        }

        #endregion
    }
}
