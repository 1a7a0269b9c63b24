/*
 * Two collections, both guarded by _lock, hold the tracks: _queue holds tracks waiting to be
 * searched, and _activeSearchers maps each running track to its searcher. Enqueue, Remove, the
 * IsEnabled setter and every searcher result end by calling StartWaitingTracks, which moves tracks
 * from the front of the queue into the active map. Searcher results are matched back to a track
 * through Finish; a result whose track was removed meanwhile is dropped. Events and searcher Start
 * calls happen after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Finds content for queued tracks: while enabled, up to maxActiveSearchers tracks are searched
    /// at once, each by a new searcher from the factory. A highest-priority track goes to the
    /// front of the queue. A track removed before its result arrives is reported as dequeued.
    /// </summary>
    public class ContentLoadController : IContentLoadController
    {
        private readonly IContentSearcherFactory _searcherFactory;
        /// <summary>
        /// With a value of zero or less, the start loop's condition never holds, so no track is
        /// ever started.
        /// </summary>
        private readonly int _maxActiveSearchers;
        private readonly LinkedList<ITrack> _queue = new LinkedList<ITrack>();
        private readonly Dictionary<ITrack, IContentSearcher> _activeSearchers = new Dictionary<ITrack, IContentSearcher>();
        private readonly object _lock = new object();
        /// <summary>
        /// Not cleared when that track starts or is removed; in that case the Remove in Enqueue
        /// fails and nothing is reported as replaced.
        /// </summary>
        private ITrack _highestPriorityTrack;
        private bool _isEnabled;

        public ContentLoadController(IContentSearcherFactory searcherFactory, int maxActiveSearchers)
        {
            _searcherFactory = searcherFactory;
            _maxActiveSearchers = maxActiveSearchers;
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Setting false only stops new starts; searchers already running continue.
            set
            {
                _isEnabled = value;
                StartWaitingTracks();
            }
        }

        public IEnumerable<ITrack> TracksQueue
        {
            // Returns a copy, so callers such as Clear can iterate while the queue changes.
            get { lock (_lock) { return _queue.ToList(); } }
        }

        /// <summary>
        /// When set, a new highest-priority track takes the queue place of the previous one, which
        /// is dequeued.
        /// </summary>
        public bool KeepSingleHighestPriorityTrack { get; set; }

        public event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;
        public event GenericEventHandler<ITrack> TrackDequeued;
        public event GenericEventHandler<ITrack, Exception> TrackLoadingErrorOccurred;

        public void Enqueue(ITrack track, bool highestPriority = false)
        {
            ITrack replaced = null;
            lock (_lock)
            {
                // An active track is ignored, and so is an already queued track enqueued normally;
                // an already queued track enqueued with highest priority is moved to the front by
                // the Remove and AddFirst below.
                if (_activeSearchers.ContainsKey(track) || (!highestPriority && _queue.Contains(track)))
                {
                    return;
                }
                _queue.Remove(track);
                if (!highestPriority)
                {
                    _queue.AddLast(track);
                }
                else
                {
                    // Example with the flag set: A is enqueued with highest priority, then B. A
                    // leaves the queue and is reported dequeued, and B goes first. If A had
                    // already started, Remove returns false and A stays untouched.
                    if (KeepSingleHighestPriorityTrack && _highestPriorityTrack != null && _queue.Remove(_highestPriorityTrack))
                    {
                        replaced = _highestPriorityTrack;
                    }
                    _highestPriorityTrack = track;
                    _queue.AddFirst(track);
                }
            }
            if (replaced != null)
            {
                // Raised after leaving the lock, so handler code never runs while _lock is held.
                EventsHelper.Raise(TrackDequeued, replaced);
            }
            StartWaitingTracks();
        }

        /// <summary>
        /// TrackDequeued is raised only if the track was found either queued or active.
        /// </summary>
        public void Remove(ITrack track)
        {
            IContentSearcher searcher;
            bool removed;
            lock (_lock)
            {
                removed = _queue.Remove(track);
                if (_activeSearchers.TryGetValue(track, out searcher))
                {
                    _activeSearchers.Remove(track);
                    removed = true;
                }
            }
            if (searcher != null)
            {
                // Handlers are detached before Stop, so a late result from this searcher never
                // reaches the controller.
                Detach(searcher);
                searcher.Stop();
            }
            if (removed)
            {
                EventsHelper.Raise(TrackDequeued, track);
            }
            // Removing an active track frees a slot for the next queued one.
            StartWaitingTracks();
        }

        public void Clear()
        {
            // Removing one track may start the next queued track; that track is then removed from
            // the active set instead, so every track in the snapshot ends up removed.
            foreach (var track in TracksQueue)
            {
                Remove(track);
            }
        }

        public void CancellAll()
        {
            Clear();
            List<ITrack> active;
            lock (_lock)
            {
                // Keys are copied under the lock, because each Remove changes the dictionary.
                active = _activeSearchers.Keys.ToList();
            }
            foreach (var track in active)
            {
                Remove(track);
            }
        }

        /// <summary>
        /// Tracks are picked and registered under the lock, and Start is called after leaving it.
        /// Example: with a limit of 2, one active track and three queued, one track is started. A
        /// Start that throws goes through the error handler, which frees the slot and reports
        /// TrackLoadingErrorOccurred.
        /// </summary>
        private void StartWaitingTracks()
        {
            var started = new List<KeyValuePair<ITrack, IContentSearcher>>();
            lock (_lock)
            {
                while (_isEnabled && _queue.Count > 0 && _activeSearchers.Count < _maxActiveSearchers)
                {
                    var track = _queue.First.Value;
                    _queue.RemoveFirst();
                    var searcher = _searcherFactory.Create();
                    // Handlers are attached and the track is registered before Start, so a result
                    // arriving right away still finds its track in Finish.
                    searcher.Completed += OnSearcherCompleted;
                    searcher.ErrorOccured += OnSearcherErrorOccured;
                    _activeSearchers[track] = searcher;
                    started.Add(new KeyValuePair<ITrack, IContentSearcher>(track, searcher));
                }
            }
            foreach (var pair in started)
            {
                try
                {
                    pair.Value.Start(pair.Key);
                }
                catch (Exception exception)
                {
                    OnSearcherErrorOccured(pair.Value, exception, pair.Key);
                }
            }
        }

        private void Detach(IContentSearcher searcher)
        {
            searcher.Completed -= OnSearcherCompleted;
            searcher.ErrorOccured -= OnSearcherErrorOccured;
        }

        /// <summary>
        /// Gives the queued track that the searcher was started for, or null if it was removed.
        /// </summary>
        private ITrack Finish(IContentSearcher searcher)
        {
            ITrack track;
            lock (_lock)
            {
                // Searchers are matched by reference with a linear scan; when none matches, the
                // default pair's key is null. The track in the event arguments is not used.
                track = _activeSearchers.FirstOrDefault(pair => pair.Value == searcher).Key;
                if (track == null)
                {
                    return null;
                }
                _activeSearchers.Remove(track);
            }
            Detach(searcher);
            return track;
        }

        private void OnSearcherCompleted(IContentSearcher searcher, ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            // A null track means it was removed meanwhile, so the result is dropped without an
            // event.
            var queuedTrack = Finish(searcher);
            if (queuedTrack != null)
            {
                EventsHelper.Raise(ContentInfoLoaded, queuedTrack, contentInfos);
                StartWaitingTracks();
            }
        }

        private void OnSearcherErrorOccured(IContentSearcher searcher, Exception exception, ITrack track)
        {
            var queuedTrack = Finish(searcher);
            if (queuedTrack != null)
            {
                EventsHelper.Raise(TrackLoadingErrorOccurred, queuedTrack, exception);
                StartWaitingTracks();
            }
        }
    }
}
