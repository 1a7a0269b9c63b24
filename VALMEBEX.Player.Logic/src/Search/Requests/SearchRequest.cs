/*
 * Tracks one search request's lifecycle as two flags, queued and processing, and passes its
 * outcomes on to subscribers. The state methods only set flags. The property setters skip
 * unchanged values and otherwise raise PropertyChanged so bound views refresh. Outcome events go
 * out separately through the Notify methods, so callers must both change state and notify, since
 * nothing here links the two.
 */
using System;
using System.ComponentModel;

using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.InfoSearch;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class SearchRequest : INotifyPropertyChanged
    {

        private bool _isProcessing;
        private bool _isQueued;



        public bool IsProcessing
        {
            get { return _isProcessing; }
            private set
            {
                // Equal values return early, so a repeated Enqueue raises no duplicate
                // notification.
                if (_isProcessing == value) return;
                _isProcessing = value;
                NotifyPropertyChanged("IsProcessing");
            }
        }

        public bool IsQueued
        {
            get { return _isQueued; }
            private set
            {
                if (_isQueued == value) return;
                _isQueued = value;
                NotifyPropertyChanged("IsQueued");
            }
        }



        public event GenericEventHandler<SearchRequest,bool> Completed;
        public event GenericEventHandler<SearchRequest> Cancelled;
        public event GenericEventHandler<SearchRequest> Dequeued;
        public event GenericEventHandler<SearchRequest, Exception> ErrorOccurred;
        public event PropertyChangedEventHandler PropertyChanged;



        public void Enqueue()
        {
            IsQueued = true;
        }

        public void Dequeue()
        {
            IsQueued = false;
        }

        /// <summary>
        /// Clearing IsQueued first means a queued request raises IsQueued, then IsProcessing.
        /// </summary>
        public void StartProcessing()
        {
            IsQueued = false;
            IsProcessing = true;
        }

        /// <summary>
        /// Clears both flags for any outcome. After StartProcessing only IsProcessing changes,
        /// because IsQueued is already false.
        /// </summary>
        public void EndProcessing()
        {
            IsQueued = false;
            IsProcessing = false;
        }



        /// <summary>
        /// hasMoreResults becomes the event's second argument, telling listeners whether further
        /// results exist.
        /// </summary>
        public void NotifyOnCompleted(bool hasMoreResults)
        {
            EventsHelper.Raise(Completed, this, hasMoreResults);
        }

        public void NotifyOnCancelled()
        {
            EventsHelper.Raise(Cancelled, this);
        }

        public void NotifyOnDequeued()
        {
            EventsHelper.Raise(Dequeued, this);
        }

        public void NotifyOnErrorOccurred(Exception exception)
        {
            EventsHelper.Raise(ErrorOccurred, this, exception);
        }

        protected void NotifyPropertyChanged(String propertyName)
        {
            // The handler is null when nothing has subscribed, and this check keeps it from being
            // invoked then.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
