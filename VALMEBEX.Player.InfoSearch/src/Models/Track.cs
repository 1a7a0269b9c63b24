/*
 * Track metadata whose setters raise PropertyChanged only when a value actually differs, so bound
 * listeners hear about real changes alone. Clone makes a shallow copy of the same runtime type,
 * while CloneToLocal builds a fresh LocalTrack from the shared metadata with its source set to
 * Unknown.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Miscellaneous.Tools;

namespace VALMEBEX.Player.InfoSearch.Models
{
    public class Track : ITrack, IClonnableToLocalTrack
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected so derived types can reach these backing fields directly; writing them that
        /// way skips change notification.
        /// </summary>
        protected string _artistName = null;
        protected string _trackName = null;

        private TimeSpan _duration;
        private string _albumName = null;
        private int? _albumYear = null;
        private string _coverUrl = null;

        public Track ()
		{
		}

        public string TrackName
        {
            get
            {
                return _trackName;
            }
            set
            {
                // Strings compare by value, so assigning an equal string raises no event.
                if (_trackName == value)
                {
                    return;
                }

                _trackName = value;
                OnPropertyChanged("TrackName");
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration == value)
                {
                    return;
                }

                _duration = value;
                OnPropertyChanged("Duration");
            }
        }

        public string ArtistName
        {
            get
            {
                return _artistName;
            }
            set
            {
                if (_artistName == value)
                {
                    return;
                }

                _artistName = value;
                OnPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get
            {
                return _albumName;
            }
            set
            {
                if (_albumName == value)
                {
                    return;
                }

                _albumName = value;
                OnPropertyChanged("AlbumName");
            }
        }

        public int? AlbumYear
        {
            get
            {
                return _albumYear;
            }
            set
            {
                // Lifted nullable comparison: null equals null, so clearing an already empty year
                // raises nothing, while null against 2001 differs and notifies.
                if (_albumYear == value)
                {
                    return;
                }

                _albumYear = value;
                OnPropertyChanged("AlbumYear");
            }
        }

        public string CoverUrl
        {
            get
            {
                return _coverUrl;
            }
            set
            {
                if (_coverUrl == value)
                {
                    return;
                }

                _coverUrl = value;
                OnPropertyChanged("CoverUrl");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Passes this track as sender and the changed property's name so listeners can tell
            // which field changed.
            this.PropertyChanged.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual ITrack Clone()
        {
            // MemberwiseClone copies fields shallowly, including the PropertyChanged delegate, so
            // subscribers of the original also receive the clone's change events.
            return MemberwiseClone() as ITrack;
        }

        public virtual ITrack CloneToLocal()
        {
            // The object initializer runs each setter on the new object before anyone can
            // subscribe. PlaybackPath, Extension, DownloadInfo and TotalBytes stay unset, and
            // because LocalTrack does not override this method, calling it on a LocalTrack drops
            // those values too.
            return new LocalTrack()
            {
                TrackName = TrackName,
                AlbumName = AlbumName,
                AlbumYear = AlbumYear,
                ArtistName = ArtistName,
                CoverUrl = CoverUrl,
                Duration = Duration,
                Source = LocalTrackSource.Unknown,
            };
        }
    }
}
