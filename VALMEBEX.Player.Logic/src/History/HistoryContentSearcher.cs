/*
 * Looks up a track's saved content in history storage and reports the outcome through events,
 * synchronously on the caller's thread. Start holds the lock for the whole lookup and builds a
 * result list of zero or one item from the storage's Find. It then clears the searching flag and
 * raises Completed. If the lookup throws, Start calls Stop, which raises Cancelled, and then
 * raises ErrorOccured. Start and Stop share one lock object, and C# locks are reentrant, so the
 * nested Stop call inside Start does not block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    class HistoryContentSearcher : IContentSearcher
    {
        IHistoryStorage _storage;
        bool _isSearching;
        private object _lock = new object();

        public HistoryContentSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }
            _storage = storage;
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }
                _isSearching = value;
            }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public void Start(ITrack track)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryContentSearcher IsSearching");
                }

                IsSearching = true;

                try
                {
                    LocalContentInfo contentInfo = _storage.Find(track);
                    var result = new List<IContentInfo>();

                    if (contentInfo != null)
                    {
                        result.Add(contentInfo);
                    }

                    // The flag is cleared before Completed fires, so a handler may call Start
                    // again on the same thread; the lock is reentrant, so that call does not
                    // deadlock.
                    IsSearching = false;
                    NotifyCompleted(result, track);
                }
                catch (Exception exp)
                {
                    // Stop clears the flag and raises Cancelled before the error event, so
                    // subscribers see Cancelled and then ErrorOccured for one failed lookup.
                    Stop();
                    NotifyErrorOccured(exp, track);
                }
            }
        }

        void NotifyCompleted(IEnumerable<IContentInfo> result, ITrack track)
        {
            if(Completed != null)
            {
                // Writes one trace line per found item, so here that is zero or one line.
                foreach (var info in result)
                {
                    Trace.WriteLine("HistoryContentSearcher found");
                }

                Completed(this, track, result);
            } 
        }

        void NotifyCancelled()
        {
            if (Cancelled != null)
            {
                Cancelled(this, null);
            }
        }

        void NotifyErrorOccured(Exception exception, ITrack track)
        {
            if (ErrorOccured != null)
            {
                ErrorOccured(this, exception, track);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsSearching = false;
                NotifyCancelled();
            }            
        }
    }
}
