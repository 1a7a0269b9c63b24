/*
 * Presents one IPlaylistIterator that forwards every call to either an ordered iterator or a
 * shuffled one. UseShuffledPlaylist picks which one, unless radio mode pins it to the ordered one.
 * On each switch the current track is copied from the iterator being left into the one taking
 * over. PropertyChanged is then re-subscribed so that only the active iterator's notifications are
 * passed on, with this aggregator as the sender.
 */
using VALMEBEX.Player.Logic.Playback.Base;

namespace VALMEBEX.Player.Logic
{
    public class PlaylistIteratorAggregator : IPlaylistIterator
    {
        private IPlaylistIterator _simplePlaylistIterator;
        private IShuffledPlaylistIterator _shuffledPlaylistIterator;
        private IPlaylistIterator _currentPlaylistIterator;

        private bool _useShuffledPlaylist;
        /// <summary>
        /// Fixed at construction; when true, UseShuffledPlaylist no longer decides which iterator
        /// is active.
        /// </summary>
        private readonly bool _radioMode;

        public PlaylistIteratorAggregator(IPlaylistIterator simplePlaylistIterator, IShuffledPlaylistIterator shuffledPlaylistIterator, bool radioMode = false)
        {
            _simplePlaylistIterator = simplePlaylistIterator;
            _shuffledPlaylistIterator = shuffledPlaylistIterator;
            _radioMode = radioMode;
            UpdateCurrentPlaylistIterator();
        }

        public bool UseShuffledPlaylist
        {
            get { return _useShuffledPlaylist; }
            set
            {
                if (_useShuffledPlaylist == value)
                {
                    return;
                }
                _useShuffledPlaylist = value;
                UpdateCurrentPlaylistIterator();
                NotifyPropertyChanged("UseShuffledPlaylist");
            }
        }

        private void UpdateCurrentPlaylistIterator()
        {
            if (_currentPlaylistIterator != null)
            {
                // Unhooking the outgoing iterator stops its notifications from being forwarded
                // once it is inactive.
                _currentPlaylistIterator.PropertyChanged -= OnCurrentPlaylistIteratorPropertyChanged;
            }
            if (IsNotShuffleOrRadio())
            {
                // In radio mode the ordered iterator stays active and keeps its own track.
                if (_currentPlaylistIterator != _simplePlaylistIterator)
                {
                    _currentPlaylistIterator = _simplePlaylistIterator;
                    _currentPlaylistIterator.CurrentTrack = _shuffledPlaylistIterator.CurrentTrack;
                }
            }
            else
            {
                _currentPlaylistIterator = _shuffledPlaylistIterator;
                // The playing track carries over on a switch; the shuffled iterator also records
                // that track in its history when it differs from its own current one.
                _currentPlaylistIterator.CurrentTrack = _simplePlaylistIterator.CurrentTrack;
            }
            if (_currentPlaylistIterator != null)
            {
                _currentPlaylistIterator.PropertyChanged += OnCurrentPlaylistIteratorPropertyChanged;
            }

            // All three getters now read from a different iterator, so their values may have
            // changed without either iterator raising an event.
            NotifyPropertyChanged("HasNextTrack");
            NotifyPropertyChanged("HasPreviousTrack");
            NotifyPropertyChanged("IsCurrentTrackLast");
        }

        private bool IsNotShuffleOrRadio()
        {
            // Shuffle on with radio mode still returns true, so the ordered iterator is used.
            return (!UseShuffledPlaylist) || _radioMode;
        }

        private void OnCurrentPlaylistIteratorPropertyChanged(object sender, 
                                                    System.ComponentModel.PropertyChangedEventArgs e)
        {   
            NotifyPropertyChanged(e.PropertyName);
        }



        public Models.Track GetNextTrack()
        {
            return _currentPlaylistIterator.GetNextTrack();
        }

        public Models.Track GetPreviousTrack()
        {
            return _currentPlaylistIterator.GetPreviousTrack();
        }

        public bool HasNextTrack
        {
            get { return _currentPlaylistIterator.HasNextTrack; }
        }

        public bool HasPreviousTrack
        {
            get { return _currentPlaylistIterator.HasPreviousTrack; }
        }

        public Models.Track CurrentTrack
        {
            get { return _currentPlaylistIterator.CurrentTrack; }
            set
            {
                if (IsNotShuffleOrRadio())
                {
                    // Outside shuffle, the shuffle history is cleared on every track change, so a
                    // later switch into shuffle starts with a history that holds at most the track
                    // copied in by the switch.
                    _shuffledPlaylistIterator.WipePlaybackHistory();
                }
                _currentPlaylistIterator.CurrentTrack = value;
            }
        }

        public bool IsCurrentTrackLast
        {
            get { return _currentPlaylistIterator.IsCurrentTrackLast; }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) 
            { 
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); 
            } 
        }
    }
}
