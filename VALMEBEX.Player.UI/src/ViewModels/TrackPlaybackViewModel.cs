/*
 * Binds one track's row in the GUI to the player shared through the application context. Many of
 * these view models watch the same player, and each one reacts only while the player's current
 * track has the same native track as its own. Play makes this track current and starts it. From
 * then on the player's property notifications drive IsActive, IsPlayed, IsBusy, IsFinished and
 * Progress, and a switch to another track resets everything. Seeking takes two commands:
 * SeekBeginCommand pauses and remembers whether to resume, and SeekEndCommand jumps and resumes.
 * For each playback it sends one start event and at most one closing event to the statistics
 * collector.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Playback;
using VALMEBEX.Player.Logic.Playback.Base;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// Provides track playback in GUI.
    /// </summary>
    public class TrackPlaybackViewModel : UiSyncedViewModel
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="applicationContext">Application context.</param>
        /// <param name="track">Track to play.</param>
        public TrackPlaybackViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _track = track;
            // Watching the track lets content found by any path clear the content unavailable
            // notice, even while this view model is not active.
            _track.PropertyChanged += TrackPropertyChanged;
            _trackPlayer = applicationContext.PlaybackContext.Player;
            // This subscription lasts for the whole life of the view model, unlike the error and
            // content handlers, because the CurrentTrack notification is what turns IsActive on.
            _trackPlayer.PropertyChanged += TrackPlayerOnPropertyChanged;
            _applicationContext = applicationContext;
            // Built once and passed as the payload of every statistics event, for example
            // artist=A&track=B.
            _trackDataString = string.Format("artist={0}&track={1}", _track.NativeTrack.ArtistName, _track.Name);
        }
        #endregion

        #region Public properties, events

        /// <summary>
        /// Activity state of the control - can be changed only internally.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            private set
            {
                if (_isActive == value)
                {
                    return;
                }

                // The error and content-info handlers are attached only while this view model is
                // active. Of all the view models sharing the player, only the active one reacts to
                // its errors and found content. The equality guard above keeps the handlers from
                // being attached twice or detached when they were never attached.
                _isActive = value;
                if (_isActive)
                {
                    _trackPlayer.ErrorOccured += TrackPlayerOnErrorOccured;
                    _trackPlayer.ContentInfoFound += TrackPlayerContentInfoFound;
                }
                else
                {
                    _trackPlayer.ErrorOccured -= TrackPlayerOnErrorOccured;
                    _trackPlayer.ContentInfoFound -= TrackPlayerContentInfoFound;
                }

                NotifyPropertyChanged("IsActive");
            }
        }

        /// <summary>
        /// Track playback state.
        /// </summary>
        public bool IsPlayed
        {
            get
            {
                return _isPlayed;
            }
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

        /// <summary>
        /// Track playback state.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                return _isFinished;
            }
            private set
            {
                if (_isFinished == value)
                {
                    return;
                }

                _isFinished = value;

                NotifyPropertyChanged("IsFinished");
            }
        }

        /// <summary>
        /// Track playback state.
        /// </summary>
        public bool IsFailed
        {
            get
            {
                return _isFailed;
            }
            private set
            {
                if (_isFailed == value)
                {
                    return;
                }

                _isFailed = value;

                NotifyPropertyChanged("IsFailed");
            }
        }

        /// <summary>
        /// Track playback state.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            private set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;

                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// If content is not found - content search had been completed
        /// and source stream or file not found.
        /// </summary>
        public bool IsContentUnavailable
        {
            get
            {
                return _isContentUnavailable;
            }
            private set
            {
                if (_isContentUnavailable == value)
                {
                    return;
                }

                _isContentUnavailable = value;

                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        /// <summary>
        /// Playback progress - percent.
        /// </summary>
        public double Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if (_progress == value)
                {
                    return;
                }

                _progress = value;

                // A progress of zero marks a fresh start or a reset, so the seek baseline that
                // CollectPlaybackFinishedEvent subtracts is dropped as well.
                if (_progress == 0.0)
                {
                    _lastSeekPosition = 0.0;
                }

                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Track model.
        /// </summary>
        public Track TrackModel
        {
            get
            {
                return _track;
            }
        }

        /// <summary>
        /// Play command.
        /// </summary>
        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                {
                    // Created on first access; later reads return the same command instance.
                    _playCommand = new DelegateCommand(PlayExecute);
                }

                return _playCommand;
            }
        }

        /// <summary>
        /// Pause command.
        /// </summary>
        public ICommand PausePlay
        {
            get
            {
                if (_pauseCommand == null)
                {
                    _pauseCommand = new DelegateCommand(PauseExecute);
                }

                return _pauseCommand;
            }
        }

        /// <summary>
        /// Seek end command - seek to position in range [0, 100] percent.
        /// </summary>
        public ICommand SeekEndCommand
        {
            get
            {
                if (_seekEndCommand == null)
                {
                    _seekEndCommand = new DelegateCommand<double>(SeekEndCommandExecute);
                }
                return _seekEndCommand;
            }
        }

        /// <summary>
        /// Seek begin command.
        /// </summary>
        public ICommand SeekBeginCommand
        {
            get
            {
                if (_seekBeginCommand == null)
                {
                    _seekBeginCommand = new DelegateCommand(SeekBeginCommandExecute);
                }
                return _seekBeginCommand;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Play command execution.
        /// </summary>
        private void PlayExecute()
        {
            // Prevent properties synchronization with track player properties.
            if (IsPlayed || IsBusy)
            {
                // Ignored while playing or while the player initializes, because the player's own
                // notifications are then driving these flags.
                return;
            }

            // the track is not active track - activate player
            if (!IsActive)
            {
                // make a sweep of player stale states
                // only signle view model should be able 
                // to request playback - reset for safety.
                _trackPlayer.Stop();

                // update player's track
                _trackPlayer.CurrentTrack = _track;

                // The start event is sent only when this track becomes current, not when a paused
                // track resumes. It also arms _acceptFinishedEvent for exactly one closing event.
                CollectPlaybackStartEvent();
            }

            // start playback
            _trackPlayer.Play();
        }

        /// <summary>
        /// Pause command execution.
        /// </summary>
        private void PauseExecute()
        {
            // Pause needs all three: the track is playing, the player is not initializing, and
            // this view model is the active one. Otherwise the command does nothing.
            if (!IsPlayed)
            {
                return;
            }

            if (IsBusy)
            {
                return;
            }

            if (!IsActive)
            {
                return;
            }

            _trackPlayer.Pause();
        }

        /// <summary>
        /// Execution of seek end command.
        /// </summary>
        /// <param name="position">Seek position to seek to.</param>
        private void SeekEndCommandExecute(double position)
        {
            // Check availability.
            if (!IsActive || IsBusy)
            {
                return;
            }

            // Bad duration to seek.
            if (_trackPlayer.Duration == TimeSpan.Zero)
            {
                // With a zero duration there is no time to map the percent onto, so the seek is
                // dropped and no resume happens.
                return;
            }

            // Validate input value.
            if (position < 0.0)
            {
                // Out-of-range positions are clamped, so 120 becomes 100 and -5 becomes 0. The
                // clamped value also becomes the baseline for the finished-or-stopped statistics
                // decision.
                position = 0.0;
            }
            else if (position > 100.0)
            {
                position = 100.0;
            }

            // Remember seek position.
            _lastSeekPosition = position;

            // Start seeking.
            _trackPlayer.Seek(TimeSpan.FromSeconds(_trackPlayer.Duration.TotalSeconds * position / 100.0));

            // Resumes only if SeekBeginCommand found the track playing. For example, on a
            // 200-second track position 75 seeks to 200 * 75 / 100 = 150 seconds and playback
            // continues. The flag is cleared so that a later seek without a begin does not resume.
            if (_needResumeAfterSeek)
            {
                _needResumeAfterSeek = false;
                _trackPlayer.Play();
            }
        }

        /// <summary>
        /// Execution of Seek begin command.
        /// </summary>
        private void SeekBeginCommandExecute()
        {
            // Check availability.
            if (!IsActive || IsBusy)
            {
                return;
            }

            // Records whether playback was running before the pause. SeekEndCommand reads and
            // clears this flag, so the two commands are expected in begin-then-end order.
            _needResumeAfterSeek = IsPlayed;

            _trackPlayer.Pause();
        }

        /// <summary>
        /// Track playback properties changing handler.
        /// </summary>
        /// <param name="sender">Event sender - track player.</param>
        /// <param name="propertyChangedEventArgs">Changed property.</param>
        private void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Handle properties change only for current track playback.
            if (_trackPlayer.CurrentTrack != null && _track.NativeTrack == _trackPlayer.CurrentTrack.NativeTrack)
            {
                // IsBusy - track player is initializing
                if (propertyChangedEventArgs.PropertyName == "IsInitialization")
                {
                    // The player's initialization state becomes IsBusy, which blocks Play, Pause
                    // and both seek commands.
                    IsBusy = _trackPlayer.IsInitialization;
                    return;
                }

                // IsPlayed
                if (propertyChangedEventArgs.PropertyName == "IsPlayed")
                {
                    IsPlayed = _trackPlayer.IsPlayed;
                    return;
                }

                // IsFinished - mark it to play next track (if playlist is playing)
                if (propertyChangedEventArgs.PropertyName == "IsFinished")
                {
                    // Collect playback finished event.
                    CollectPlaybackFinishedEvent(Progress);

                    // Statistics were collected just before this with the last known Progress,
                    // before IsFinished changes.
                    IsFinished = _trackPlayer.IsFinished;
                    return;
                }

                // Progress
                if (propertyChangedEventArgs.PropertyName == "Position")
                {
                    if (_trackPlayer.Duration != TimeSpan.Zero)
                    {
                        // For example, a Position of 30 s in a Duration of 120 s gives 30 / 120 *
                        // 100 = 25 percent.
                        Progress = _trackPlayer.Position.TotalSeconds / _trackPlayer.Duration.TotalSeconds * 100.0;
                    }
                    else
                    {
                        // Without a duration the progress cannot be computed, so it reads 0, which
                        // also clears the seek baseline.
                        Progress = 0.0;
                    }
                    return;
                }

                // IsActive
                if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
                {
                    // The player has switched to this view model's track, normally through
                    // PlayExecute. This is the only place in the code that turns IsActive on.
                    if (!IsActive)
                    {
                        // Track is changed - the current is activated.
                        IsActive = true;
                    }
                    return;
                }

                // Other player properties are ignored for the current track.
                return;
            }


            // Stop playback, finish collecting statistics.
            if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
            {
                // Reached when the player changes track and this track is not the new current one.
                // A view model that was never active passes through harmlessly: no closing event
                // is armed, and every setter below skips unchanged values.
                if (_trackPlayer.CurrentTrack == null || _track.NativeTrack != _trackPlayer.CurrentTrack.NativeTrack)
                {
                    // Collect playback finished event.
                    CollectPlaybackFinishedEvent(Progress);

                    // Deactivating detaches the error and content handlers, so a later error no
                    // longer reaches this view model.
                    IsActive = false;

                    IsPlayed = false;

                    IsBusy = false;

                    IsFinished = false;

                    // Setting Progress to zero also resets _lastSeekPosition for the next playback
                    // of this track.
                    Progress = 0.0;

                    return;
                }
            }
        }

        /// <summary>
        /// Handles player errors.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="exception">Occurred exception.</param>
        private void TrackPlayerOnErrorOccured(object sender, Exception exception)
        {
            // Runs only while active. A ContentUnavailable error shows the unavailable notice and
            // is logged as PlaybackTrackNotAvailable. Every other error, typed or not, is logged as
            // PlaybackError.
            TrackPlayerException trackPlayerException = exception as TrackPlayerException;
            if (trackPlayerException != null)
            {
                // Show content unavailable notification.
                if (trackPlayerException.Error == TrackPlayerException.ErrorKind.ContentUnavailable)
                {
                    IsContentUnavailable = true;
                    CollectPlaybackErrorEvent(EventType.PlaybackTrackNotAvailable);
                }
                else
                {
                    CollectPlaybackErrorEvent(EventType.PlaybackError);
                }
            }
            else
            {
                // In any other case just set playback error status.
                CollectPlaybackErrorEvent(EventType.PlaybackError);
            }

            // Error occured - clean up state.
            IsBusy = false;
            // Clearing the playback flags lets Play be accepted again. IsActive stays true, so the
            // next Play resumes the same current track without a new start event.
            IsPlayed = false;
            IsFinished = false;
        }

        /// <summary>
        /// Handles content info received from track player.
        /// </summary>
        /// <param name="sender">Content info sender.</param>
        /// <param name="info">Content info.</param>
        private void TrackPlayerContentInfoFound(object sender, System.Collections.Generic.IEnumerable<IContentInfo> info)
        {
            // A null or empty sequence has nothing to add, so the unavailable notice stays as it
            // is.
            if (info == null || info.FirstOrDefault() == null)
            {
                return;
            }

            // Update track's models.
            _track.AppendContentInfo(info);

            // Hide content unavailable message.
            IsContentUnavailable = false;
        }

        /// <summary>
        /// Handles track changing.
        /// </summary>
        /// <param name="sender">Origin of event.</param>
        /// <param name="args">Event arguments.</param>
        private void TrackPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A non-empty ContentInfos clears the notice whether or not this view model is active.
            if (args.PropertyName == "ContentInfos")
            {
                // Content is found, hide 'Content unavailable' message.
                if (_track.ContentInfos != null && _track.ContentInfos.FirstOrDefault() != null)
                {
                    IsContentUnavailable = false;
                }
            }
        }

        private void CollectPlaybackStartEvent()
        {
            // The start event kind depends on the type of the first content info: local content
            // gives PlaybackStartLocal, anything else gives PlaybackStartRemote.
            if (_track.ContentInfos.FirstOrDefault() is LocalContentInfo)
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackStartLocal, _trackDataString);

            }
            else
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackStartRemote, _trackDataString);
            }
            // Arms exactly one closing event: finished, stopped or an error, whichever is reported
            // first.
            _acceptFinishedEvent = true;
        }

        private void CollectPlaybackFinishedEvent(double position)
        {
            // The finished-track notification and the switch to another track both call this
            // method. The gate makes only the first of them count for a given start.
            if (!_acceptFinishedEvent)
            {
                return;
            }

            // The distance played since the last seek decides the event. Seeking to 40 and ending
            // at 100 gives 60, so PlaybackEnough is sent. Seeking to 70 and ending at 100 gives
            // 30, so PlaybackShort is sent. Without a seek the baseline is 0, so reaching half of
            // the track counts as finished.
            if (position - _lastSeekPosition >= 50)
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackEnough, _trackDataString);
            }
            else
            {
                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.PlaybackShort, _trackDataString);
            }
            _acceptFinishedEvent = false;
        }

        /// <summary>
        /// Collects playback erros.
        /// </summary>
        private void CollectPlaybackErrorEvent(EventType eventType)
        {
            // Shares its gate with CollectPlaybackFinishedEvent, so a second error, or an error
            // after a closing event, is not logged.
            if (!_acceptFinishedEvent)
            {
                return;
            }

            _applicationContext.StatisticsContext.Collector.CollectEvent(eventType, _trackDataString);

            _acceptFinishedEvent = false;
        }
        #endregion

        #region Private members

        /// <summary>
        /// Track model.
        /// </summary>
        private Track _track;

        /// <summary>
        /// Play command.
        /// </summary>
        private ICommand _playCommand;

        /// <summary>
        /// Pause command.
        /// </summary>
        private ICommand _pauseCommand;

        /// <summary>
        /// Seek begin command.
        /// </summary>
        private ICommand _seekBeginCommand;

        /// <summary>
        /// Seek end command.
        /// </summary>
        private ICommand _seekEndCommand;

        /// <summary>
        /// Need resume play after seek.
        /// </summary>
        private bool _needResumeAfterSeek;

        /// <summary>
        /// Playback progress - percent.
        /// </summary>
        private double _progress;

        /// <summary>
        /// Seek position (to rewind user's density playback) - percent.
        /// </summary>
        private double _lastSeekPosition;

        /// <summary>
        /// Play state.
        /// </summary>
        private bool _isPlayed;

        /// <summary>
        /// Finish state.
        /// </summary>
        private bool _isFinished;

        /// <summary>
        /// Failed state.
        /// </summary>
        private bool _isFailed;

        /// <summary>
        /// Busy state.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Active state.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Content availability state.
        /// </summary>
        private bool _isContentUnavailable;

        /// <summary>
        /// Track player.
        /// </summary>
        private readonly ITrackPlayer _trackPlayer;

        /// <summary>
        /// Application context.
        /// </summary>
        private IApplicationContext _applicationContext;

        /// <summary>
        /// Specifies that should collect playback finished event.
        /// </summary>
        private bool _acceptFinishedEvent;

        /// <summary>
        /// Track's title and artist as string.
        /// </summary>
        private string _trackDataString;

        #endregion
    }
}
