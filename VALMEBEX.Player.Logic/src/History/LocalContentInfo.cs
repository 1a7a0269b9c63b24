/*
 * Holds the details of a track's local file, namely provider id, rank, size, length and path,
 * together with the track they describe. Each settable value raises PropertyChanged when it
 * changes. Callers supply every value; nothing here reads or computes them.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    public class LocalContentInfo : ILocalContentInfo, IContentInfo, INotifyPropertyChanged
    {
        private object _providerId;
        private double _rank;
        private long _size;
        private TimeSpan _duration;
        private string _path;
        private ITrack _track;


        public ITrack Track
        {
            get { return _track; }
            set
            {
                // == on an interface compares references, so assigning a clone of the current
                // track counts as a change and raises the event.
                if (_track == value) return;
                _track = value;
                NotifyPropertyChanged("Track");
            }
        }

        public object ProviderId
        {
            get { return _providerId; }
            set
            {
                // == on object compares references, so setting ProviderId to a newly boxed 5 when
                // it already holds a different boxed 5 raises the event again.
                if (_providerId == value) return;
                _providerId = value;
                NotifyPropertyChanged("ProviderId");
            }
        }

        public double Rank
        {
            get { return _rank; }
            set
            {
                // Because NaN never equals itself, assigning NaN raises the event every time,
                // while 0.0 and -0.0 compare equal and do not.
                if (_rank == value) return;
                _rank = value;
                NotifyPropertyChanged("Rank");
            }
        }

        public long Size
        {
            get { return _size; }
            set
            {
                if (_size == value) return;
                _size = value;
                NotifyPropertyChanged("Size");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value) return;
                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public string Path
        {
            get { return _path; }
            set
            {
                if (_path == value) return;
                _path = value;
                NotifyPropertyChanged("Path");
            }
        }

        /// <summary>
        /// Unlike the other properties, Extension raises no PropertyChanged, and only code inside
        /// this class can set it.
        /// </summary>
        public string Extension { get; private set; }


        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Util Methods

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
