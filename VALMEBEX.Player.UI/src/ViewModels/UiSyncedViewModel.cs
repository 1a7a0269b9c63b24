/*
 * Base class for view models whose properties may change on any thread. Property-change
 * notifications are always posted to the UI thread's dispatcher, so WPF bindings receive them on
 * the thread that owns the controls.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// View model provides notifications in UI thread.
    /// </summary>
    public class UiSyncedViewModel : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="uiThreadDispather">Dispatcher of UI thread.</param>
        public UiSyncedViewModel(Dispatcher uiThreadDispather)
        {
            if (uiThreadDispather == null)
            {
                // A dispatcher is required because every notification passes through it.
                throw new ArgumentNullException("uiThreadDispather");
            }

            UiThreadDispatcher = uiThreadDispather;
        }
        #endregion

        #region Public events

        /// <summary>
        /// Signals the property value has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Public properties

        /// <summary>
        /// UI thread dispatcher.
        /// </summary>
        protected Dispatcher UiThreadDispatcher
        {
            get; 
            private set;
        }
        #endregion

        #region Protected, private methods

        /// <summary>
        /// Notifies about property value has been changed in UI thread.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            // BeginInvoke queues the event and returns at once. Listeners run later on the UI
            // thread and read the property's value at that time, not at the time of the call. The
            // null check runs inside the queued action, so a handler attached after the call still
            // receives the event.
            UiThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                }));
        }
        #endregion
    }
}
