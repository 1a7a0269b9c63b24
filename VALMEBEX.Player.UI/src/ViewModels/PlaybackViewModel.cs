/*
 * Mirrors the shared track player into bindable state for the playback controls: the current
 * artist and title, readiness, play state, a 0–100 progress value, and whether next and previous
 * tracks exist. The player's PropertyChanged events drive all of this. When the player swaps its
 * playlist iterator, the iterator subscription moves with it, so HasNext and HasPrevious follow
 * the new one. Commands go back to the same player, and the volume is clamped, pushed to the
 * player and stored in user settings on every change.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.Logic.Playback.Base;

namespace VALMEBEX.Player.UI.ViewModels
{
    internal class PlaybackViewModel : UiSyncedViewModel
    {
        private DelegateCommand _playCommand;
        private DelegateCommand _pauseCommand;
        private bool _isPlayed;
        private bool _isReady;
        private TimeSpan _duration;
        private double _progress;
        private double _volume = double.NaN;
        private string _artistName;
        private string _trackName;
        private IApplicationContext _applicationContext;
        private ITrackPlayer _trackPlayer;
        private IPlaylistIterator _playlistIterator;
        private DelegateCommand _prevTrackCommand;
        private DelegateCommand _nextTrackCommand;
        private bool _hasNext;
        private bool _hasPrevious;

        public PlaybackViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
            _trackPlayer = _applicationContext.PlaybackContext.Player;
            _trackPlayer.PropertyChanged += TrackPlayerOnPropertyChanged;

            // HasNext and HasPrevious are not computed here. They stay false until the iterator or
            // the player raises a change.
            _playlistIterator = _trackPlayer.PlaylistIterator;
            _playlistIterator.PropertyChanged += OnPlaylistIteratorPropertyChanged;

            // Restores the saved level through the setter so the player is updated as well. The
            // field starts as no number, so a saved level of 0 reaches the player too.
            Volume = _applicationContext.GlobalContext.UserSettings.VolumeLevel;
        }

        public bool IsReady
        {
            get { return _isReady; }
            private set
            {
                if (_isReady == value)
                {
                    return;
                }
                _isReady = value;
                NotifyPropertyChanged("IsReady");
            }
        }

        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set
            {
                if (_isPlayed == value)
                {
                    return;
                }
                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }

        public bool HasNext
        {
            get { return _hasNext; }
            private set
            {
                if (_hasNext == value)
                {
                    return;
                }
                _hasNext = value;
                NotifyPropertyChanged("HasNext");
            }
        }

        public bool HasPrevious
        {
            get { return _hasPrevious; }
            private set
            {
                if (_hasPrevious == value)
                {
                    return;
                }
                _hasPrevious = value;
                NotifyPropertyChanged("HasPrevious");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            private set
            {
                if (_artistName == value)
                {
                    return;
                }
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string TrackName
        {
            get { return _trackName; }
            private set
            {
                if (_trackName == value)
                {
                    return;
                }
                _trackName = value;
                NotifyPropertyChanged("TrackName");
            }
        }

        /// <summary>
        /// Clamps the value to 0–100, so 130 becomes 100 and -5 becomes 0, then writes the clamped
        /// value to the player and to the settings. The equality guard compares the raw value, so
        /// assigning 130 again while the field holds 100 passes the guard and sends 100 again.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                if (_volume == value)
                {
                    return;
                }
                _volume = value;
                if (_volume > 100)
                {
                    _volume = 100;
                }
                else if (_volume < 0)
                {
                    _volume = 0;
                }
                _trackPlayer.Volume = _volume;
                _applicationContext.GlobalContext.UserSettings.VolumeLevel = _volume;
                NotifyPropertyChanged("Volume");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                {
                    return;
                }
                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public double Progress
        {
            get { return _progress; }
            private set
            {
                if (_progress == value)
                {
                    return;
                }
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                {
                    _playCommand = new DelegateCommand(PlayCommandExecute);
                }
                return _playCommand;
            }
        }

        public ICommand PauseCommand
        {
            get
            {
                if (_pauseCommand == null)
                {
                    _pauseCommand = new DelegateCommand(PauseCommandExecute);
                }
                return _pauseCommand;
            }
        }

        public ICommand PrevTrackCommand
        {
            get
            {
                if (_prevTrackCommand == null)
                {
                    _prevTrackCommand = new DelegateCommand(PrevTrackCommandExecute);
                }
                return _prevTrackCommand;
            }
        }

        public ICommand NextTrackCommand
        {
            get
            {
                if (_nextTrackCommand == null)
                {
                    _nextTrackCommand = new DelegateCommand(NextTrackCommandExecute);
                }
                return _nextTrackCommand;
            }
        }

        /// <summary>
        /// Starts playback only when a track is ready and not already playing, so repeated clicks
        /// do nothing.
        /// </summary>
        private void PlayCommandExecute()
        {
            if (!IsPlayed && IsReady)
            {
                _trackPlayer.Play();
            }
        }

        /// <summary>
        /// The mirror of play: pausing requires a track that is both ready and playing.
        /// </summary>
        private void PauseCommandExecute()
        {
            if (IsPlayed && IsReady)
            {
                _trackPlayer.Pause();
            }
        }

        /// <summary>
        /// Next and previous go straight to the player without checking HasNext or HasPrevious.
        /// </summary>
        private void NextTrackCommandExecute()
        {
            _trackPlayer.Next();
        }

        private void PrevTrackCommandExecute()
        {
            _trackPlayer.Previous();
        }

        /// <summary>
        /// Translates player notifications into view state. Events from a sender that is not an
        /// ITrackPlayer are ignored.
        /// </summary>
        private void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            ITrackPlayer trackPlayer = sender as ITrackPlayer;
            if (trackPlayer == null)
            {
                return;
            }

            // Three cases apply. An initialised player shows the current track and enables the
            // controls. An uninitialised player that still has a track keeps its names shown while
            // the controls are disabled. Otherwise the names are cleared.
            if (propertyChangedEventArgs.PropertyName == "IsInitialized")
            {
                if (trackPlayer.IsInitialized)
                {
                    ArtistName = trackPlayer.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = trackPlayer.CurrentTrack.Name;
                    IsReady = true;
                }
                else if (!trackPlayer.IsInitialized && trackPlayer.CurrentTrack != null)
                {
                    ArtistName = trackPlayer.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = trackPlayer.CurrentTrack.Name;
                    IsReady = false;
                }
                else
                {
                    ArtistName = string.Empty;
                    TrackName = string.Empty;
                    IsReady = false;
                }
            }
            else if (propertyChangedEventArgs.PropertyName == "IsPlayed")
            {
                IsPlayed = trackPlayer.IsPlayed;
            }
            else if (propertyChangedEventArgs.PropertyName == "Position")
            {
                // Progress is position as a percentage of duration; for example, 30 s of 120 s
                // gives 25. A zero duration is skipped, which leaves the last value in place and
                // avoids dividing by zero into NaN or infinity.
                if (_trackPlayer.Duration != TimeSpan.Zero)
                {
                    Progress = (_trackPlayer.Position.TotalSeconds / _trackPlayer.Duration.TotalSeconds) * 100;
                }
            }
            else if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
            {
                // Only the fully unloaded state, with no track and no initialisation, clears the
                // display here. A new track's names are filled in when IsInitialized changes.
                if (!trackPlayer.IsInitialized && trackPlayer.CurrentTrack == null)
                {
                    ArtistName = string.Empty;
                    TrackName = string.Empty;
                    IsReady = false;
                }
            }
            else if (propertyChangedEventArgs.PropertyName == "PlaylistIterator")
            {
                // Moves the subscription from the old iterator to the new one, detaching first so
                // the old iterator can no longer update HasNext and HasPrevious. Both flags are
                // then recomputed, and a null iterator leaves both false.
                if (_playlistIterator != null)
                {
                    _playlistIterator.PropertyChanged -= OnPlaylistIteratorPropertyChanged;
                }
                _playlistIterator = _trackPlayer.PlaylistIterator;
                if (_playlistIterator != null)
                {
                    _playlistIterator.PropertyChanged += OnPlaylistIteratorPropertyChanged;
                }
                UpdateHasNextPreviousTracks();
            }
        }

        private void OnPlaylistIteratorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasNextTrack" || e.PropertyName == "HasPreviousTrack")
            {
                UpdateHasNextPreviousTracks();
            }
        }

        /// <summary>
        /// Reads both flags from the current iterator, or sets both to false when there is none.
        /// </summary>
        private void UpdateHasNextPreviousTracks()
        {
            if (_playlistIterator != null)
            {
                HasNext = _playlistIterator.HasNextTrack;
                HasPrevious = _playlistIterator.HasPreviousTrack;
            }
            else
            {
                HasNext = false;
                HasPrevious = false;
            }
        }
    }
}
