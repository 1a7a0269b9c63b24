using System;


namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public class DelegatedTask : ITask
    {
        #region Delegates
        public delegate void ExecuteTaskHandler(object sender, ref bool isCancellation);

        #endregion

        #region Variables
        ExecuteTaskHandler _taskHandler;
        object _thisLock;
        bool _isCancellation;
        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="DelegatedTask"/> class.
        /// </summary>
        /// <param name="taskHandler">The task handler.</param>
        /// <exception cref="System.ArgumentNullException">taskHandler</exception>
        public DelegatedTask(ExecuteTaskHandler taskHandler)
        {
            if (taskHandler == null) throw new ArgumentNullException("taskHandler");
            this._taskHandler = taskHandler;
            this._thisLock = new object();
        }

        #region ITask Members
        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Execute()
        {
            lock (_thisLock)
            {
                _isCancellation = false;
                _taskHandler(this, ref _isCancellation);
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public void Cancel()
        {
            _isCancellation = true;
        }

        #endregion
    }
}
