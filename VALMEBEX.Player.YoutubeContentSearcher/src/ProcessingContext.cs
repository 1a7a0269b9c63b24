/*
 * Lets a controller pause, resume and cancel work that runs on other threads, and those threads
 * must call CheckProcessState between steps. Pause resets a manual-reset event, so a checking
 * thread blocks on it, and Resume and Cancel set it again. Once the thread gets past the wait, the
 * check throws OperationCanceledException if cancellation was requested.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System.Threading;

    public class ProcessingContext : IProcessingContext
    {
        #region Fields

        private CancellationTokenSource _cancellationTokenSource;
        private ManualResetEvent _manualResetEvent;

        private bool _wasSet;

        #endregion

        #region Constructor

        public ProcessingContext()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _manualResetEvent = new ManualResetEvent(false);
        }

        #endregion

        #region IProcessingContext implementation

        /// <summary>
        /// Stops processing
        /// </summary>
        public void Pause()
        {
            if (!IsPaused)
            {
                _manualResetEvent.Reset();
                IsPaused = true;
            }
        }

        /// <summary>
        /// Restart processing
        /// </summary>
        public void Resume()
        {
            if (IsPaused)
            {
                IsPaused = false;
                _wasSet = _manualResetEvent.Set();
            }
        }

        /// <summary>
        /// Cancels processing
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
            if (IsPaused)
            {
                // Wakes threads blocked in CheckProcessState so they reach the cancellation check
                // and throw, instead of waiting for a Resume.
                _manualResetEvent.Set();
            }
        }

        /// <summary>
        /// Checks process state, inner method
        /// </summary>
        public void CheckProcessState()
        {
            if (IsPaused)
            {
                _manualResetEvent.WaitOne();
            }

            _cancellationTokenSource.Token.ThrowIfCancellationRequested();
        }

        public CancellationToken Cancellation
        {
            get { return _cancellationTokenSource.Token; }
        }

        /// <summary>
        /// Setting IsPaused directly leaves the event untouched; Pause and Resume are what keep the
        /// two in step.
        /// </summary>
        public bool IsPaused { get; set; }

        #endregion
    }
}
