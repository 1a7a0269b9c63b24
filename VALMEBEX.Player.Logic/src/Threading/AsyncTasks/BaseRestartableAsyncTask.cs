/*
 * Lets Execute be called while a run is active: the call sets a restart flag and cancels the
 * current run instead of throwing. When that run ends, the overridden outcome handlers see the
 * flag, clear IsWorking, and start a new run. The old run's event is then not raised. Cancel
 * clears the flag, so an explicit cancel still ends with a Cancelled event.
 */
using System;
using System.Threading;

namespace VALMEBEX.Player.Logic.Threading.AsyncTasks
{
    public abstract class BaseRestartableAsyncTask : BaseAsyncTask
    {
        /// <summary>
        /// Accessed through Interlocked as 0 or 1, since Execute and Cancel can run on other
        /// threads than the GUI-thread handlers that read it.
        /// </summary>
        private int _isNewExecuteScheduled;

        protected BaseRestartableAsyncTask(CancellationToken externalCancellationToken = default(CancellationToken))
            : base(externalCancellationToken)
        {
            _isNewExecuteScheduled = 0;
        }

        public override void Execute()
        {
            ThrowIfDisposed();
            if (IsWorking)
            {
                // Several calls while working leave the flag at 1, so they lead to a single
                // restart.
                Interlocked.Exchange(ref _isNewExecuteScheduled, 1);
                base.Cancel();
            }
            else
            {
                PrepareTaskForExecution();
                Task.Start();
            }
        }

        public override void Cancel()
        {
            ThrowIfDisposed();
            Interlocked.Exchange(ref _isNewExecuteScheduled, 0);
            base.Cancel();
        }

        protected override void OnCompleted()
        {
            if (!PreprocessRaise())
            {
                return;
            }

            base.OnCompleted();
        }

        protected override void OnCancelled()
        {
            if (!PreprocessRaise())
            {
                return;
            }

            base.OnCancelled();
        }

        protected override void OnErrorOccurred(Exception exception)
        {
            if (!PreprocessRaise())
            {
                return;
            }

            base.OnErrorOccurred(exception);
        }

        /// <summary>
        /// Hides the base hook; CompareExchange reads and clears the flag in one step. When the
        /// flag was set, IsWorking is cleared first so the nested Execute takes the start branch,
        /// and false tells the caller to suppress its event.
        /// </summary>
        private new bool PreprocessRaise()
        {
            if (Interlocked.CompareExchange(ref _isNewExecuteScheduled, 0, 1) == 1)
            {
                base.PreprocessRaise();
                Execute();
                return false;
            }

            return true;
        }
    }
}
