/*
 * Sends a track to a fixed list of searchers, subscribed once in the constructor, and counts down
 * _pending as each one reports. The last report ends the search under _lock and raises Completed
 * with everything gathered. If every searcher failed, it raises ErrorOccured with the last
 * exception instead. Stop marks the search ended, so later reports are ignored, and raises
 * Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Runs all its searchers on a track at once and, when each has finished, completes with all
    /// the content they found. It reports an error only when every searcher failed.
    /// </summary>
    public class ContentSearchAggregator : IContentSearcher
    {
        private readonly List<IContentSearcher> _searchers;
        private readonly object _lock = new object();
        private ITrack _track;
        private List<IContentInfo> _found;
        /// <summary>
        /// Set to the number of searchers at Start and decremented by each report; reaching zero
        /// ends the search.
        /// </summary>
        private int _pending;
        private int _failed;
        private Exception _lastError;

        public ContentSearchAggregator(IEnumerable<IContentSearcher> searchers)
        {
            _searchers = searchers.ToList();
            foreach (var searcher in _searchers)
            {
                searcher.Completed += OnSearcherCompleted;
                searcher.ErrorOccured += OnSearcherErrorOccured;
            }
        }

        public bool IsSearching { get; private set; }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        /// <summary>
        /// State is reset before any searcher starts, because a searcher may report from another
        /// thread as soon as it is started.
        /// </summary>
        public void Start(ITrack track)
        {
            lock (_lock)
            {
                _track = track;
                _found = new List<IContentInfo>();
                _pending = _searchers.Count;
                _failed = 0;
                IsSearching = true;
            }
            foreach (var searcher in _searchers)
            {
                searcher.Start(track);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // Returns early when no search is running, so Cancelled is raised at most once per
                // search.
                if (!IsSearching)
                {
                    return;
                }
                IsSearching = false;
            }
            foreach (var searcher in _searchers)
            {
                searcher.Stop();
            }
            EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
        }

        private void OnSearcherCompleted(IContentSearcher searcher, ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            OnSearcherFinished(contentInfos, null);
        }

        private void OnSearcherErrorOccured(IContentSearcher searcher, Exception exception, ITrack track)
        {
            OnSearcherFinished(null, exception);
        }

        /// <summary>
        /// Example with three searchers: one fails, and two return 2 and 3 infos. _pending goes 3,
        /// 2, 1, 0 and _failed ends at 1, so Completed carries 5 infos. If all three fail,
        /// ErrorOccured carries the last exception.
        /// </summary>
        private void OnSearcherFinished(IEnumerable<IContentInfo> contentInfos, Exception exception)
        {
            lock (_lock)
            {
                if (!IsSearching)
                {
                    return;
                }
                if (contentInfos != null)
                {
                    _found.AddRange(contentInfos);
                }
                if (exception != null)
                {
                    _failed++;
                    _lastError = exception;
                }
                if (--_pending > 0)
                {
                    return;
                }
                IsSearching = false;
            }
            // Evaluated after leaving the lock, so handler code runs without _lock held.
            if (_failed == _searchers.Count)
            {
                EventsHelper.Raise(ErrorOccured, this, _lastError, _track);
            }
            else
            {
                EventsHelper.Raise(Completed, this, _track, _found);
            }
        }
    }
}
