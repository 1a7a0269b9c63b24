/*
 * Declares a controller for a queue of SearchRequest items tied to the SearchResult passed to
 * Initialize. Requests can be enqueued, optionally at high priority, or dequeued, and failures
 * arrive as ErrorOccurred events.
 */
namespace VALMEBEX.Player.Logic.Search
{
    using System;
    using System.Collections.Generic;

    using VALMEBEX.Player.Logic.Models;
    using VALMEBEX.Player.PluginCommons;
    using VALMEBEX.Player.Logic.Search.Requests;
    
    public interface IInfoSearchController
    {
        void Initialize(SearchResult searchResult);
        void Reset();
        IEnumerable<SearchRequest> Queue { get; }
        void Enqueue(SearchRequest request, bool highPriority = false);
        void Dequeue(SearchRequest request);
        bool IsEnabled { get; set; }
        event GenericEventHandler<Exception> ErrorOccurred;
    }
}
