/*
 * Copies every track in the history storage into a search result. IsInitializing is true only
 * while that copy runs.
 */
using System.Linq;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Models;

namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Fills a search result with the whole download history, without a searcher.
    /// </summary>
    public class DirectHistorySearchController
    {
        private readonly IHistoryStorage _historyStorage;

        public DirectHistorySearchController(IHistoryStorage historyStorage)
        {
            _historyStorage = historyStorage;
        }

        public bool IsInitializing { get; private set; }

        public void Initialize(SearchResult searchResult)
        {
            IsInitializing = true;
            try
            {
                // The history is copied to a list first, so the loop reads a fixed snapshot.
                foreach (var track in _historyStorage.Tracks.ToList())
                {
                    searchResult.AppendTrack(track);
                }
            }
            finally
            {
                // Cleared in finally, so the flag is reset even when AppendTrack throws.
                IsInitializing = false;
            }
        }
    }
}
