/*
 * Base class for suggestors that run as restartable async tasks. UpdateSuggestions normalizes the
 * query, stores it in Query and starts Execute, and derived classes fill the Suggestions
 * collection, which the constructor creates empty.
 */
using System.Collections.ObjectModel;
using System.Threading;
using VALMEBEX.Player.Logic.Threading.AsyncTasks;

namespace VALMEBEX.Player.Logic.Suggestions.Base
{
    public abstract class BaseSuggestor : BaseRestartableAsyncTask, ISuggestor, IAsyncTask
    {
        protected BaseSuggestor() : base(default(CancellationToken))
        {
            Suggestions = new ObservableCollection<Suggestion>();
        }

        public string Query
        {
            get;
            set;
        }

        public ObservableCollection<Suggestion> Suggestions
        {
            get;
            protected set;
        }

        public virtual void UpdateSuggestions(string query)
        {
            // The query must not be null. A single leading '#' is removed ("#rock" becomes
            // "rock"), while a query starting with "##" is passed on unchanged.
            if (query.StartsWith("#") && !query.StartsWith("##"))
            {
                query = query.TrimStart(new[] { '#' });
            }

            Query = query;
            Execute();
        }
    }
}
