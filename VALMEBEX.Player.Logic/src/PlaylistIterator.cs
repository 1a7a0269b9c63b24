/*
 * Walks an IPlaylist in list order, forward or backward, and with IsCycled set wraps from the last
 * track to the first and back. CurrentTrack is set from outside: GetNextTrack and GetPreviousTrack
 * only return a candidate and never move the iterator. HasNextTrack, HasPreviousTrack and
 * IsCurrentTrackLast are cached flags. They are recomputed when CurrentTrack, IsCycled or the
 * playlist's track collection changes, and each raises PropertyChanged only when its value flips.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using VALMEBEX.Player.Logic.Playback.Base;

namespace VALMEBEX.Player.Logic
{
    public class PlaylistIterator : IPlaylistIterator
    {
        private IPlaylist _playlist;

        private Models.Track _currentTrack;

        private bool _hasNextTrack;
        private bool _hasPreviousTrack;
        private bool _isCycled;
        private bool _isCurrentTrackLast;

        public PlaylistIterator(IPlaylist playlist)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }
            _playlist = playlist;
            // Subscribing here keeps the cached flags in step with additions, removals and resets
            // of the track collection.
            _playlist.Tracks.CollectionChanged += OnTracksCollectionChanged;
            // With no current track found in the list, IndexOf gives -1 and both flags come out
            // true, even for an empty playlist, where GetNextTrack then yields null through
            // FirstOrDefault.
            UpdateHasNextPrevious();
        }

        public bool IsCycled
        {
            get { return _isCycled; }
            set
            {
                if (_isCycled == value)
                {
                    return;
                }
                _isCycled = value;
                UpdateHasNextPrevious();
                NotifyPropertyChanged("IsCycled");
            }
        }

        public Models.Track GetNextTrack()
        {
            if (!HasNextTrack)
            {
                return null;
            }

            // With nothing playing yet, the next track is the first one, or null for an empty
            // playlist.
            if (CurrentTrack == null)
            {
                return _playlist.Tracks.FirstOrDefault();
            }
            var currentTrackIndex = _playlist.Tracks.IndexOf(CurrentTrack);
            // The current track was removed from the playlist, so playback restarts at the first
            // track.
            if (currentTrackIndex < 0)
            {
                return _playlist.Tracks.FirstOrDefault();
            }
            var nextIndex = currentTrackIndex + 1;
            // Wraps around when cycled: for [A,B,C] with C current, nextIndex is 3, which is not
            // below Count 3, so A is returned.
            if (nextIndex >= _playlist.Tracks.Count && _isCycled)
            {
                return _playlist.Tracks.FirstOrDefault();
            }
            // When not cycled, HasNextTrack is false for the last track, so the guard above keeps
            // nextIndex inside the list here.
            return _playlist.Tracks[nextIndex];
        }

        public Models.Track GetPreviousTrack()
        {
            if (!HasPreviousTrack)
            {
                return null;
            }

            if (CurrentTrack == null)
            {
                return _playlist.Tracks.LastOrDefault();
            }
            var currentTrackIndex = _playlist.Tracks.IndexOf(CurrentTrack);
            // Index 0 gets here only when cycled, so it wraps to the last track; -1 means the
            // current track is not in the list.
            if (currentTrackIndex <= 0)
            {
                return _playlist.Tracks.LastOrDefault();
            }
            return _playlist.Tracks[currentTrackIndex - 1];
        }

        public bool HasNextTrack
        {
            get { return _hasNextTrack; }
            private set
            {
                if (_hasNextTrack == value)
                {
                    return;
                }
                _hasNextTrack = value;
                NotifyPropertyChanged("HasNextTrack");
            }
        }

        public bool HasPreviousTrack
        {
            get { return _hasPreviousTrack; }
            private set
            {
                if (_hasPreviousTrack == value)
                {
                    return;
                }
                _hasPreviousTrack = value;
                NotifyPropertyChanged("HasPreviousTrack");
            }
        }

        public Models.Track CurrentTrack
        {
            get { return _currentTrack; }
            set
            {
                // Uses reference equality, so a different track instance with equal content still
                // counts as a change.
                if (ReferenceEquals(_currentTrack, value))
                {
                    return;
                }
                _currentTrack = value;
                UpdateHasNextPrevious();
                UpdateIsCurrentTrackLast();
                NotifyPropertyChanged("CurrentTrack");
            }
        }
        public bool IsCurrentTrackLast
        {
            get { return _isCurrentTrackLast; }
            private set
            {
                if (_isCurrentTrackLast == value)
                {
                    return;
                }
                _isCurrentTrackLast = value;
                NotifyPropertyChanged("IsCurrentTrackLast");
            }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            UpdateHasNextPrevious();
            UpdateIsCurrentTrackLast();
        }

        private void UpdateHasNextPrevious()
        {
            // With cycling on, any non-empty playlist can always move both ways.
            if (_isCycled && _playlist.Tracks.Count > 0)
            {
                HasNextTrack = true;
                HasPreviousTrack = true;
                return;
            }

            var currentTrackIndex = _playlist.Tracks.IndexOf(CurrentTrack);
            //current track not found (e.g. playlist was reset)
            if (currentTrackIndex < 0)
            {
                HasNextTrack = true;
                HasPreviousTrack = true;
                return;
            }
            // For [A,B,C] with B at index 1 both flags are true; with C at index 2 HasNextTrack is
            // false and HasPreviousTrack true.
            HasNextTrack = (currentTrackIndex < _playlist.Tracks.Count - 1);
            HasPreviousTrack = (currentTrackIndex > 0);
        }

        private void UpdateIsCurrentTrackLast()
        {
            if (_playlist.Tracks == null || _playlist.Tracks.Count == 0)
            {
                IsCurrentTrackLast = false;
                return;
            }
            // Compares by reference with the final list element, so only that exact instance
            // counts as last.
            IsCurrentTrackLast = ReferenceEquals(_currentTrack, _playlist.Tracks[_playlist.Tracks.Count - 1]);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
