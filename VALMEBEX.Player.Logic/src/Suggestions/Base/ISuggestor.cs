/*
 * Extends IAsyncTask with a query and an observable suggestion list, which UpdateSuggestions
 * refreshes for the given query text.
 */
namespace VALMEBEX.Player.Logic.Suggestions.Base
{
    using System.Collections.ObjectModel;

    using VALMEBEX.Player.Logic.Threading.AsyncTasks;

    public interface ISuggestor : IAsyncTask
    {
        string Query { get; set; }
        ObservableCollection<Suggestion> Suggestions { get; }
        void UpdateSuggestions(string query);
    }
}
