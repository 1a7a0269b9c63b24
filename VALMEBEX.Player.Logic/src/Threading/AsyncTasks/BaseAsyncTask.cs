/*
 * Runs a subclass's DoWork on a Task and reports the outcome as the Completed, Cancelled or
 * ErrorOccurred event, raised on the GUI thread. PrepareTaskForExecution builds a fresh
 * cancellation source and links it with the external token, then creates the Task and sets
 * IsWorking. DoWorkInternal maps a normal return, an OperationCanceledException, or any other
 * exception to the matching event. Each event first runs PreprocessRaise, which clears IsWorking,
 * so handlers may call Execute again.
 */
using System;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.PluginCommons;
using System.Threading;
using System.Threading.Tasks;

namespace VALMEBEX.Player.Logic.Threading.AsyncTasks
{
    public abstract class BaseAsyncTask : IAsyncTask
    {
        /// <summary>
        /// Used only to build the linked source; a default token is never cancelled, so then only
        /// Cancel can stop a run.
        /// </summary>
        private readonly CancellationToken _externalCancellationToken;
        private CancellationTokenSource _commonTokenSource;
        /// <summary>
        /// Cancelled by Cancel; DoWork sees only the linked source's token, which fires when either
        /// this source or the external token does.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        protected BaseAsyncTask(CancellationToken externalCancellationToken = default(CancellationToken))
        {
            _externalCancellationToken = externalCancellationToken;
        }

        public virtual event EventHandler Completed;
        public virtual event EventHandler Cancelled;
        public virtual event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        /// <summary>
        /// Stays true after DoWork returns until the queued event runs PreprocessRaise on the GUI
        /// thread.
        /// </summary>
        public virtual bool IsWorking
        {
            get;
            private set;
        }

        public virtual void Execute()
        {
            ThrowIfDisposed();
            if (IsWorking)
            {
                // A second Execute while a run is pending or its event is still queued is
                // rejected; the restartable subclass handles this case differently.
                throw new InvalidOperationException("There is the task in process");
            }

            PrepareTaskForExecution();
            Task.Start();
        }

        public virtual void Cancel()
        {
            ThrowIfDisposed();
            // Only requests cancellation; DoWork stops only where it observes the token.
            if (IsWorking && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Calling it more than once does nothing; it does not cancel a running task.
        /// </summary>
        public virtual void Dispose()
        {
            if (WasDisposed)
            {
                return;
            }

            DisposeResources();
            WasDisposed = true;

            GC.SuppressFinalize(this);
        }

        protected void ThrowIfDisposed()
        {
            if (WasDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        protected Task Task
        {
            get;
            private set;
        }

        protected bool WasDisposed
        {
            get;
            private set;
        }

        protected void PrepareTaskForExecution()
        {
            // Releases the previous run's Task and token sources before new ones replace them.
            DisposeResources();

            _cancellationTokenSource = new CancellationTokenSource();
            _commonTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, _externalCancellationToken);

            Task = new Task(DoWorkInternal);
            IsWorking = true;
        }

        protected abstract void DoWork(CancellationToken cancellationToken);

        private void DoWorkInternal()
        {
            try
            {
                // The events are only queued, so the worker does not wait for handlers, and
                // exceptions thrown by handlers are swallowed by RequestGuiThreadAction.
                DoWork(_commonTokenSource.Token);
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(OnCompleted);
            }
            catch (OperationCanceledException)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(OnCancelled);
            }
            catch (Exception ex)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => { OnErrorOccurred(ex); });
            }
        }

        /// <summary>
        /// A running Task is only unreferenced, not disposed, because disposing an incomplete Task
        /// or a token source still in use by the worker is not allowed.
        /// </summary>
        private void DisposeResources()
        {
            if (Task != null && !Task.IsCompleted)
            {
                // The worker still runs with these token sources; they are left to the collector.
                Task = null;
                _commonTokenSource = null;
                _cancellationTokenSource = null;
                return;
            }

            if (Task != null)
            {
                Task.Dispose();
                Task = null;
            }

            if (_commonTokenSource != null)
            {
                _commonTokenSource.Dispose();
                _commonTokenSource = null;
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        protected virtual void OnCompleted()
        {
            NotifyCompleted();
        }

        protected virtual void OnCancelled()
        {
            NotifyCancelled();
        }

        protected virtual void OnErrorOccurred(Exception exception)
        {
            NotifyErrorOccurred(exception);
        }

        /// <summary>
        /// Runs before every event is raised.
        /// </summary>
        protected virtual void PreprocessRaise()
        {
            IsWorking = false;
        }

        private void NotifyCompleted()
        {
            PreprocessRaise();
            EventsHelper.Raise(Completed, this, EventArgs.Empty);
        }

        private void NotifyCancelled()
        {
            PreprocessRaise();
            EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            PreprocessRaise();
            EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(exception));
        }
    }
}
