/*
 * Serializes task managers so that at most one runs at a time, with at most one waiting.
 * StartSession makes the given manager the pending one and replaces any earlier pending one that
 * never started. If nothing runs, the manager starts at once. Otherwise it starts when the active
 * manager raises Completed, Cancelled or ErrorOccured, all of which lead to Advance.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public class SessionManager
    {
        private object _thisLock;

        private ITaskManager _activeTaskManager;
        private ITaskManager _pendingTaskManager;

        public SessionManager()
        {
            _thisLock = new object();
        }

        public void StartSession(ITaskManager manager)
        {
            lock (_thisLock)
            {
                _pendingTaskManager = manager;
                if (_activeTaskManager == null)//there is no managers
                    Advance();
            }
        }


        /// <summary>
        /// The pending manager is dropped first, so when the cancelled active manager raises its
        /// end event, there is nothing to start.
        /// </summary>
        public void CancelSession()
        {
            lock (_thisLock)
            {
                _pendingTaskManager = null;
                if (_activeTaskManager != null && !_activeTaskManager.IsCancellation)
                    _activeTaskManager.Cancel();
            }
        }

        private void OnManagerCancelled(object sender, System.EventArgs args)
        {
            Advance();
        }

        private void OnManagerCompleted(object sender, System.EventArgs args)
        {
            Advance();
        }

        private void OnManagerErrorOccured(object sender, System.Exception exception)
        {
            Advance();
        }

        /// <summary>
        /// Runs on the finishing manager's thread; the lock is re-entrant, so the call from
        /// StartSession, which already holds it, does not block.
        /// </summary>
        private void Advance()
        {
            lock (_thisLock)
            {
                if (_activeTaskManager != null)
                {
                    // Unsubscribing keeps a finished manager's later events from advancing the
                    // session again.
                    DetachFromManager(_activeTaskManager);
                    _activeTaskManager = null;
                }
                if (_pendingTaskManager != null)
                {
                    _activeTaskManager = _pendingTaskManager;
                    _pendingTaskManager = null;
                    AttachToManager(_activeTaskManager);
                    _activeTaskManager.Start();
                }
            }
        }

        private void AttachToManager(ITaskManager manager)
        {
            manager.Cancelled += OnManagerCancelled;
            manager.Completed += OnManagerCompleted;
            manager.ErrorOccured += OnManagerErrorOccured;
        }

        private void DetachFromManager(ITaskManager manager)
        {
            manager.Cancelled -= OnManagerCancelled;
            manager.Completed -= OnManagerCompleted;
            manager.ErrorOccured -= OnManagerErrorOccured;
        }
    }
}
