/*
 * A search context over download history, adding the storage and a direct history search
 * controller.
 */
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Search;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IHistoryContext : ISearchContext
    {
        IHistoryStorage HistoryStorage { get; }

        DirectHistorySearchController DirectHistorySearchController { get; }
    }
}
