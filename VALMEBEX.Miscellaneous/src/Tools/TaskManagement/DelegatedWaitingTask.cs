/*
 * Wraps a caller-supplied delegate as a cancellable task. Execute runs the delegate on the calling
 * thread and hands it a fresh SafeWaiter for pauses plus a reference to the cancellation flag.
 * Cancel can be called from any thread; it sets that flag and wakes a pending wait. The waiter
 * exists only while Execute runs.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public class DelegatedWaitingTask : ITask
    {
        public void Execute()
        {
            lock (_thisLock)
            {
                _isCancellation = false;
                _waiter = new SafeWaiter();
            }
            // This runs outside the lock so that Cancel can take it meanwhile; the ref argument
            // aliases _isCancellation, so the delegate sees a later Cancel.
            _taskHandler.Invoke(this, _waiter, ref _isCancellation);
            lock (_thisLock)
            {
                _waiter = null;
            }
        }

        public void Cancel()
        {
            lock (_thisLock)
            {
                _isCancellation = true;
                if (_waiter != null)
                    _waiter.Cancel();
            }
        }

        private ExecuteTaskHandler _taskHandler;
        private SafeWaiter _waiter;
        private bool _isCancellation;
        private object _thisLock;

        public DelegatedWaitingTask(ExecuteTaskHandler taskHandler)
        {
            if (taskHandler == null)
                throw new System.ArgumentNullException("taskHandler");
            _taskHandler = taskHandler;
            _thisLock = new object();
        }

        #region Delegate and helper classes
        public delegate void ExecuteTaskHandler(object sender, SafeWaiter waiter, ref bool isCancellation);

        public enum WaitResult
        {
            Released,
            Timeout,
            Cancelled
        }

        public class SafeWaiter
        {
            /// <summary>
            /// timeout is in milliseconds, as WaitAny takes it; -1 waits without limit.
            /// </summary>
            public WaitResult Wait(int timeout)
            {
                lock (_waitLock)
                {
                    // The cancel handle comes first, so if both events are set, WaitAny returns 0
                    // and Cancelled wins.
                    var handles = new[] { _cancelledEvent, _releasedEvent };
                    var result = System.Threading.WaitHandle.WaitAny(handles, timeout);
                    // Both events are reset after every wait, so each signal wakes only one Wait,
                    // and a Release that arrives together with a cancel is dropped.
                    _cancelledEvent.Reset();
                    _releasedEvent.Reset();
                    if (result == System.Threading.WaitHandle.WaitTimeout)
                        return WaitResult.Timeout;
                    if (result == 0)
                        return WaitResult.Cancelled;
                    return WaitResult.Released;
                }
            }

            internal SafeWaiter()
            {
                _cancelledEvent = new System.Threading.ManualResetEvent(false);
                _releasedEvent = new System.Threading.ManualResetEvent(false);
                _waitLock = new object();
            }

            internal void Cancel()
            {
                _cancelledEvent.Set();
            }

            public void Release()
            {
                _releasedEvent.Set();
            }

            private System.Threading.ManualResetEvent _cancelledEvent;
            private System.Threading.ManualResetEvent _releasedEvent;
            private object _waitLock;
        }
        #endregion
    }
}
