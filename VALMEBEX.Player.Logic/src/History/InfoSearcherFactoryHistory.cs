using System;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    /// <summary>
    /// Answers every search request type with a searcher over the download history.
    /// </summary>
    public class InfoSearcherFactoryHistory : IInfoSearcherFactory
    {
        private readonly IHistoryStorage _historyStorage;

        public InfoSearcherFactoryHistory(IHistoryStorage historyStorage)
        {
            _historyStorage = historyStorage;
        }

        public IInfoSearcher Create(Type searchRequestType)
        {
            return new HistoryInfoSearcher(_historyStorage);
        }
    }
}
