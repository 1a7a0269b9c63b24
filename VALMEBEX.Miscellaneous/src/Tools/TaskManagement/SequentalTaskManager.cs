/*
 * Runs a fixed list of tasks one after another on a dedicated thread and reports the outcome with
 * one event. Start launches the thread. Cancel sets a flag that is checked before each task and
 * forwards to the running task. ExecuteTasks raises ErrorOccured, Cancelled or Completed, in that
 * order of priority, before clearing IsStarted. Events are raised on the worker thread.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public class SequentalTaskManager : ITaskManager
    {
        public void Start()
        {
            lock (_thisLock)
            {
                // A second Start while running does nothing, even one made from inside an outcome
                // handler, because IsStarted clears only after the handler.
                if (_isStarted)
                    return;

                _isCancellation = false;
                _isStarted = true;
                var thread = new System.Threading.Thread(ExecuteTasks);
                thread.SetApartmentState(System.Threading.ApartmentState.MTA);
                thread.Start();
            }
        }

        public void Cancel()
        {
            lock (_thisLock)
            {
                if (!_isStarted || _isCancellation)
                    return;

                _isCancellation = true;
                // Only the task running now is told; the flag check in ExecuteTasks skips the
                // later tasks.
                if (_currentTask != null)
                    _currentTask.Cancel();
            }
        }

        public bool IsStarted { get { return _isStarted; } }

        public bool IsCancellation { get { return _isCancellation; } }

        public event System.EventHandler Completed;

        public event System.EventHandler Cancelled;

        public event ErrorEventHandler ErrorOccured;

        private ITask[] _tasks;
        private ITask _currentTask;
        private bool _isStarted;
        private bool _isCancellation;
        private object _thisLock;

        public SequentalTaskManager(ITask[] tasks)
        {
            if (tasks == null)
                throw new System.ArgumentNullException("tasks");
            if (tasks.Length == 0)
                throw new System.ArgumentException("Array of tasks must contain just one task");

            _thisLock = new object();
            // This is a shallow copy, so replacing elements in the caller's array later does not
            // change the run.
            _tasks = (ITask[])tasks.Clone();
        }

        private void ExecuteTasks()
        {
            System.Exception exception = null;
            try
            {
                for (int i = 0; i < _tasks.Length; ++i)
                {
                    lock (_thisLock)
                    {
                        if (_isCancellation)
                            break;
                        _currentTask = _tasks[i];
                    }
                    // This runs outside the lock so that Cancel can reach the task while it
                    // executes; an exception stops the loop, and the remaining tasks are skipped.
                    _currentTask.Execute();
                }
            }
            catch (System.Exception e)
            {
                exception = e;
            }

            try
            {
                if (exception != null)
                {
                    NotifyOnError(exception);
                    return;
                }
                // A cancel requested during the last task still reports Cancelled, even if that
                // task finished normally.
                if (_isCancellation)
                {
                    NotifyOnCancelled();
                    return;
                }
                NotifyOnCompleted();
            }
            finally
            {
                _isStarted = false;
            }
        }


        private void NotifyOnCancelled()
        {
            var handler = Cancelled;
            if (handler != null)
                handler(this, new System.EventArgs());
        }

        private void NotifyOnCompleted()
        {
            var handler = Completed;
            if (handler != null)
                handler(this, new System.EventArgs());
        }

        private void NotifyOnError(System.Exception exception)
        {
            var handler = ErrorOccured;
            if (handler != null)
                handler(this, exception);
        }
    }
}
