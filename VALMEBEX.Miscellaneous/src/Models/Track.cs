/*
 * Wraps an Interface.Track as a bindable view model whose name and duration are copied once at
 * construction. Duration becomes a TimeSpan. Callers set the Artist and Album links, which raise
 * PropertyChanged when the reference changes. MergeInfo fills only an empty Id or Url of the
 * wrapped track.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Miscellaneous.Interface;

namespace VALMEBEX.Miscellaneous.Models
{
    public class Track : INotifyPropertyChanged
    {
        private string _name;
        private TimeSpan _duration;

        private Interface.Track _nativeTrack;
        private Artist _relatedArtist;
        private Album _relatedAlbum;

        public Track(Interface.Track nativeTrack)
        {
            if (nativeTrack == null)
                throw new ArgumentNullException("nativeTrack");

            _nativeTrack = nativeTrack;
            _name = nativeTrack.TrackName;
            // This reads the already normalized Duration. A multiple of 1000, including 0, is
            // taken as milliseconds and anything else as seconds; for example, 215 gives 3 minutes
            // 35 seconds.
            _duration = nativeTrack.Duration % 1000 == 0 ? TimeSpan.FromMilliseconds(nativeTrack.Duration) : TimeSpan.FromSeconds(nativeTrack.Duration);
        }

        public string Name
        {
            get { return _name; }
            set 
            {
                if (_name == value)
                    return;

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                // TimeSpan equality compares ticks, so setting the same length again raises
                // nothing.
                if (_duration == value)
                    return;

                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public Artist Artist
        {
            get { return _relatedArtist; }
            set
            {
                if (ReferenceEquals(_relatedArtist, value))
                    return;

                _relatedArtist = value;
                NotifyPropertyChanged("Artist");
            }
        }

        public Album Album
        {
            get { return _relatedAlbum; }
            set
            {
                if (ReferenceEquals(_relatedAlbum, value))
                    return;

                _relatedAlbum = value;
                NotifyPropertyChanged("Album");
            }
        }

        public Interface.Track NativeTrack
        {
            get { return _nativeTrack; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Name and Duration stay unchanged here, and the merge raises no PropertyChanged.
        /// </summary>
        public void MergeInfo(Interface.Track track)
        {
            if (string.IsNullOrEmpty(_nativeTrack.Id))
                _nativeTrack.Id = track.Id;
            if (string.IsNullOrEmpty(_nativeTrack.Url))
                _nativeTrack.Url = track.Url;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
