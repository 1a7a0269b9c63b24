/*
 * Plays one track at a time by running two tasks in a session: the first finds content sources for
 * the current track, and the second initializes the content player with one chosen source. Play,
 * Next, Previous and restart change CurrentTrack through its setter, which cancels the previous
 * session, and then either play at once or start initialization. IsPlayed records that playback
 * was requested, so a Play issued during initialization takes effect when the second task
 * completes. Some content-player property changes are passed on to listeners. A finished track
 * advances automatically, and failed content searches move to another track in the last direction,
 * up to a fixed limit.
 */
namespace VALMEBEX.Player.Logic.Playback {
    using VALMEBEX.Miscellaneous;
    using VALMEBEX.Miscellaneous.Tools;
    using VALMEBEX.Miscellaneous.Tools.TaskManagement;
    using VALMEBEX.Player.Logic.Models;
    using VALMEBEX.Player.Logic.Playback.Base;
    using VALMEBEX.Player.Logic.Search;
    using VALMEBEX.Player.PluginCommons;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Collections.Generic;

    public class TrackPlayer : ITrackPlayer, INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// Both timeouts are in milliseconds, so each wait lasts up to 120 seconds.
        /// </summary>
        private const int ContentSearchTimeout = 120000;
        private const int PlayerInitializationTimeout = 120000;

        protected readonly IContentPlayer _contentPlayer;
        private readonly IContentLoadController _contentLoadController;
        private Track _currentTrack;
        /// <summary>
        /// Only content-player property changes with these names are passed on to this object's
        /// PropertyChanged subscribers; all others are dropped.
        /// </summary>
        private readonly string[] UnsupressingEventsName = new[] { "Duration", "Position", "IsFinished", "IsBuffering", "Downloaded", "Volume" };
        private IEnumerable<IContentInfo> _contentInfos;
        private bool _isInitialized;
        private bool _isInitialization;
        private bool _isPlayed;
        private bool _isRepeatMode;
        /// <summary>
        /// Guards track changes, Initialize, Reset and DoPlay. The CurrentTrack setter calls Reset
        /// while holding it, which works because a C# lock can be re-entered on the same thread.
        /// </summary>
        private readonly object _initializationLock;
        /// <summary>
        /// Initialize restarts it and a successful player initialization stops it, which gives the
        /// seconds reported by InitializationFinished.
        /// </summary>
        private readonly Stopwatch _initializationTimer = new Stopwatch();
        private readonly SessionManager _sessionManager;
        private ITaskManager _currentTaskManager;
        /// <summary>
        /// Lets TrySkip keep moving in the same direction as the last Next or Previous.
        /// </summary>
        private SkipDirection _skipDirection = SkipDirection.Next;
        private IPlaylistIterator _playlistIterator;
        private IPlaylist _playlist;
        /// <summary>
        /// Counts consecutive skips after failed content searches; Play and a successful start of
        /// playback set it back to zero.
        /// </summary>
        private int _skipCount;
        private const int MaxSkipCount = 3;
        private bool _isTerminating;

        public TrackPlayer(IContentPlayer contentPlayer, IContentLoadController contentLoadController) {
            if (contentPlayer == null) {
                throw new ArgumentNullException("contentPlayer");
            }
            if (contentLoadController == null) {
                throw new ArgumentNullException("contentLoadController");
            }
            this._initializationLock = new object();
            this._sessionManager = new SessionManager();
            this._contentPlayer = contentPlayer;
            // These subscriptions last as long as the object and drive auto-advance, error
            // reporting, playback-started and buffering notices, and forwarded property changes.
            this._contentPlayer.PropertyChanged += this.PlayerSelectorOnPropertyChanged;
            this._contentPlayer.ErrorOccured += this.PlayerSelectorOnErrorOccured;
            this._contentPlayer.TrackStarted += this.ContentPlayerOnTrackStarted;
            this._contentPlayer.BufferingStarted += this.NotifyBufferingStarted;
            this._contentLoadController = contentLoadController;
            // The defaults keep PlaylistIterator and Playlist non-null. The dummy iterator never
            // yields a track, so Play has nothing to start until a real iterator is assigned.
            this.PlaylistIterator = new DummyPlaylistIterator();
            this.Playlist = new SimplePlaylist();
        }

        private void ContentPlayerOnTrackStarted()
        {
            NotifyPlaybackStarted(this.CurrentTrack);
        }

        private void PlayerSelectorOnErrorOccured(Exception exception) {
            this.NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.PlaybackError, exception));
        }

        /// <summary>
        /// Wraps the given content players in a PlayerSelector and uses it as the single content
        /// player.
        /// </summary>
        public TrackPlayer(Dictionary<object, IContentPlayer> players, IContentLoadController contentLoadController)
            : this(new PlayerSelector(players), contentLoadController) {
        }

        public IPlaylistIterator PlaylistIterator {
            get {
                return this._playlistIterator;
            }
            set {
                if (this._playlistIterator == value) {
                    return;
                }
                this._playlistIterator = value;
                this.NotifyPropertyChanged("PlaylistIterator");
            }
        }

        public IPlaylist Playlist {
            get {
                return this._playlist;
            }
            set {
                if (this._playlist == value) {
                    return;
                }
                this._playlist = value;
                this.NotifyPlaylistUpdated();
                this.NotifyPropertyChanged("Playlist");
            }
        }

        public bool IsInitialization {
            get {
                return this._isInitialization;
            }
            set {
                if (this._isInitialization == value) {
                    return;
                }
                this._isInitialization = value;
                this.NotifyPropertyChanged("IsInitialization");
            }
        }

        public bool IsInitialized {
            get {
                return this._isInitialized;
            }
            set {
                if (this._isInitialized == value) {
                    return;
                }
                this._isInitialized = value;
                this.NotifyPropertyChanged("IsInitialized");
            }
        }

        public bool IsPlayed {
            get {
                return this._isPlayed;
            }
            private set {
                if (this._isPlayed == value) {
                    return;
                }
                this._isPlayed = value;
                this.NotifyPropertyChanged("IsPlayed");
            }
        }

        /// <summary>
        /// While no track is set, these state properties return false or zero without querying the
        /// content player.
        /// </summary>
        public bool IsFinished {
            get {
                if (this._currentTrack == null) {
                    return false;
                }
                return this._contentPlayer.IsFinished;
            }
        }

        public bool IsBuffering {
            get {
                if (this._currentTrack == null) {
                    return false;
                }
                return this._contentPlayer.IsBuffering;
            }
        }

        public bool IsRepeatMode {
            get {
                return this._isRepeatMode;
            }
            set {
                if (this._isRepeatMode == value) {
                    return;
                }
                this._isRepeatMode = value;
                this.NotifyPropertyChanged("IsRepeatMode");
            }
        }

        public TimeSpan Position {
            get {
                if (this._currentTrack == null) {
                    return TimeSpan.Zero;
                }
                return this._contentPlayer.Position;
            }
        }

        public TimeSpan Duration {
            get {
                if (this._currentTrack == null) {
                    return TimeSpan.Zero;
                }
                return this._contentPlayer.Duration;
            }
        }

        public TimeSpan Downloaded {
            get {
                if (this._currentTrack == null) {
                    return TimeSpan.Zero;
                }
                return this._contentPlayer.Downloaded;
            }
        }

        public double Volume {
            get {
                return this._contentPlayer.Volume;
            }
            set {
                this._contentPlayer.Volume = value;
            }
        }

        public Track CurrentTrack {
            get {
                return this._currentTrack;
            }
            set {
                lock (this._initializationLock) {
                    // Assigning the same track is ignored unless the content player reports
                    // finished, which is what lets repeat mode reassign the current track to
                    // replay it.
                    if (this._currentTrack == value && this.IsFinished == false) {
                        return; 
                    }
                    // A new track cancels the running session and stops playback, which clears
                    // IsPlayed; callers that want to keep playing must read IsPlayed before
                    // assigning.
                    this.Reset();
                    this._currentTrack = value;
                    this.PlaylistIterator.CurrentTrack = this.CurrentTrack;
                    this.NotifyPropertyChanged("CurrentTrack");
                }
            }
        }

        public event GenericEventHandler<object, Exception> ErrorOccured;
        public event GenericEventHandler<object, IEnumerable<IContentInfo>> ContentInfoFound;
        public event EventHandler<BufferingEventArgs> BufferingStarted;
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<Track> PlaybackStarted;
        public event Action<Track, double> InitializationFinished;
        public event Action PlaylistUpdated;
        public event Action NextTrackAutoExecuted;

        public void Play() {
            if (this.IsPlayed) {
                return;
            }
            // While initializing, only the request is stored; the player initialization task
            // starts playback when it finishes because IsPlayed is then true.
            if (this.IsInitialization) {
                this.IsPlayed = true;
                return;
            }
            // A Play request starts a new skip sequence that moves forward.
            this._skipCount = 0;
            this._skipDirection = SkipDirection.Next;
            if (this.CurrentTrack == null) {
                this.CurrentTrack = this.PlaylistIterator.GetNextTrack();
            }
            if (this.CurrentTrack != null) {
                this.DoPlay();
            }
        }

        public void Pause() {
            if (this.IsPlayed == false) {
                return;
            }
            // Before initialization finishes, Pause only clears IsPlayed, so the initialization
            // task will not start playback.
            if (this.IsInitialized) {
                this._contentPlayer.Pause();
            }
            this.IsPlayed = false;
        }

        public void Seek(TimeSpan position) {
            if (this.IsInitialized == false) {
                return;
            }
            this._contentPlayer.Seek(position);
        }

        public void Stop() {
            if (this.IsInitialized) {
                this._contentPlayer.Stop();
            }
            this.IsPlayed = false;
        }

        /// <summary>
        /// Only acts while initializing and keeps the current track, so Play or RestartCurrentTrack
        /// can start it again later.
        /// </summary>
        public void Cancel() {
            if (this.IsInitialization) {
                Reset(false);
            }
        }

        public void Next() {
            this.NextInternal(checkRepeatMode: false);
        }

        private void NextInternal(bool checkRepeatMode) {
            // Repeat mode applies only to the automatic advance from
            // PlayerSelectorOnPropertyChanged; a user's Next always moves to the following track.
            var isRepeatMode = this.IsRepeatMode && checkRepeatMode;
            if (this.PlaylistIterator.HasNextTrack == false && !isRepeatMode) {
                return;
            }
            this._skipDirection = SkipDirection.Next;
            // IsPlayed is read before CurrentTrack is assigned, because the assignment resets the
            // session and clears it.
            if (this.IsPlayed) {
                // In repeat mode the same track is reassigned; the setter accepts this only
                // because the content player has reported finished.
                this.CurrentTrack = isRepeatMode
                    ? this.CurrentTrack
                    : this.PlaylistIterator.GetNextTrack();
                if (this.CurrentTrack != null) {
                    this.DoPlay();
                }
                return;
            }
            // When not playing, the next track is only prepared by Initialize and waits for Play.
            this.CurrentTrack = isRepeatMode 
                ? this.CurrentTrack
                : this.PlaylistIterator.GetNextTrack();
            this.Initialize();
        }

        public void Previous() {
            if (this.PlaylistIterator.HasPreviousTrack == false) {
                return;
            }
            // Unlike NextInternal, this path has no repeat mode and always needs a previous track.
            this._skipDirection = SkipDirection.Prev;
            if (this.IsPlayed) {
                this.CurrentTrack = this.PlaylistIterator.GetPreviousTrack();
                if (this.CurrentTrack != null) {
                    this.DoPlay();
                }
                return;
            }
            this.CurrentTrack = this.PlaylistIterator.GetPreviousTrack();
            this.Initialize();
        }

        public void RestartCurrentTrack() {
            // Captured first because Reset clears IsPlayed through Stop.
            var isPlayed = this.IsPlayed;
            // Passing false keeps the track, so Play or Initialize start the same track again from
            // the beginning of initialization.
            this.Reset(false);
            if (isPlayed) {
                this.Play();
            } else {
                this.Initialize();
            }
        }

        public void Dispose() {
            // Stops TrySkip from moving to other tracks during shutdown.
            this._isTerminating = true;
            this._sessionManager.CancelSession();
        }

        private void NotifyPropertyChanged(string name) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void NotifyErrorOccured(Exception exception) {
            EventsHelper.Raise(this.ErrorOccured, this, exception);
        }

        protected virtual void NotifyPlaybackStarted(Track track) {
            var handler = PlaybackStarted;
            if (handler != null)
            {
                handler(track);
            }
        }

        protected virtual void NotifyPlaylistUpdated() {
            var handler = PlaylistUpdated;
            if (handler != null) {
                handler();
            }
        }

        /// <summary>
        /// The count starts at 0 from Play. The first failed search raises it to 1 and moves on,
        /// and the second raises it to 2 and moves on. The third reaches MaxSkipCount of 3 and
        /// gives up, so at most two more tracks are tried.
        /// </summary>
        private void TrySkip() {
            if (this._isTerminating) {
                return;
            }
            this._skipCount++;
            if (this._skipCount < MaxSkipCount) {
                switch (this._skipDirection) {
                    case SkipDirection.Prev:
                        this.Previous();
                        break;
                    case SkipDirection.Next:
                        this.Next();
                        break;
                }
                // If playback is still requested and the move has not already started initializing
                // a track, DoPlay starts the newly selected track.
                if (this.IsPlayed && !this.IsInitialization) {
                    this.DoPlay();
                }
            } else {
                // Giving up clears the current track and tells the iterator and listeners that no
                // track is selected.
                this.Reset();
                this.PlaylistIterator.CurrentTrack = this.CurrentTrack;
                this.NotifyPropertyChanged("CurrentTrack");
            }
        }

        protected virtual void NotifyBufferingStarted(object sender, BufferingEventArgs args) {
            EventsHelper.Raise(this.BufferingStarted, sender, args);
        }

        private void NotifyOnContentFound(IEnumerable<IContentInfo> contentInfos) {
            EventsHelper.Raise(this.ContentInfoFound, this, contentInfos);
        }

        private void PlayerSelectorOnPropertyChanged(object sender, PropertyChangedEventArgs args) {
            // When the content player finishes a track, playback advances if there is a next track
            // or repeat mode is on; otherwise it stops.
            if (args.PropertyName == "IsFinished" && this._contentPlayer.IsFinished) {
                if (this.PlaylistIterator.HasNextTrack || this.IsRepeatMode) {
                    if (this.NextTrackAutoExecuted != null) {
                        this.NextTrackAutoExecuted();
                    }
                    // Passing true lets repeat mode replay the same track.
                    this.NextInternal(true);
                }
                else {
                    this.Stop();
                }
            }
            if (this.UnsupressingEventsName.Contains(args.PropertyName) && this.PropertyChanged != null) {
                    this.PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// An initialized player resumes at once; otherwise initialization starts. IsPlayed is set
        /// after either branch and is the flag the initialization task checks before it plays.
        /// </summary>
        protected virtual void DoPlay() {
            lock (this._initializationLock) {
                if (this.IsInitialized) {
                    this._contentPlayer.Play();
                } else {
                    this.Initialize();
                }
            }
            this.IsPlayed = true;
        }

        /// <summary>
        /// Overridable so a different task manager can run the content search and player
        /// initialization tasks.
        /// </summary>
        protected virtual ITaskManager CreateTaskManager(ITask[] tasks) {
            return new SequentalTaskManager(tasks);
        }

        private void Initialize() {
            lock (this._initializationLock) {
                // Without a track there is nothing to initialize, and the initialization flags
                // stay unchanged.
                if (this.CurrentTrack == null) {
                    return;
                }
                this.IsInitialization = true;
                this._initializationTimer.Restart();
                // The content player is reset before new sources are chosen, so no state from the
                // previous track carries over.
                this._contentPlayer.Reset();
                // The player initialization task reads _contentInfos written by the content search
                // task, so the content search task is listed first.
                var tasks = new ITask[]
                                {
                                    new DelegatedWaitingTask(this.FindContentTaskHandler),
                                    new DelegatedWaitingTask(this.PlayerInitializationTaskHandler)
                                };
                this._currentTaskManager = CreateTaskManager(tasks);
                // Failures in either task reach TaskManagerErrorOccured; Reset removes this
                // handler so a cancelled session reports nothing more.
                this._currentTaskManager.ErrorOccured += this.TaskManagerErrorOccured;
                this._sessionManager.StartSession(this._currentTaskManager);
            }
        }

        private void Reset(bool needResetCurrentTrack = true) {
            lock (this._initializationLock) {
                // The running session is cancelled first, so its tasks see the cancellation before
                // the flags below are cleared.
                this._sessionManager.CancelSession();
                if (this._currentTaskManager != null) {
                    this._currentTaskManager.ErrorOccured -= this.TaskManagerErrorOccured;
                }
                // Stop also clears IsPlayed, so every reset drops the play request.
                this.Stop();
                this.IsInitialized = false;
                this.IsInitialization = false;
                if (needResetCurrentTrack) {
                    this._currentTrack = null;
                }
            }
            // These are raised outside the lock; with the track cleared, the derived properties
            // now read false or zero.
            this.NotifyPropertyChanged("IsFinished");
            this.NotifyPropertyChanged("IsBuffering");
            this.NotifyPropertyChanged("Position");
            this.NotifyPropertyChanged("Duration");
            this.NotifyPropertyChanged("Downloaded");
        }

        private void FindContentTaskHandler(object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) {
            // A cancelled session leaves everything unchanged.
            if (isCancellation) {
                return;
            }
            this.IsInitialization = true;
            // Sources already attached to the track are reused without asking the load controller.
            if (this.CurrentTrack.ContentInfos != null && this.CurrentTrack.ContentInfos.FirstOrDefault() != null) {
                _contentInfos = CurrentTrack.ContentInfos;
                return;
            }
            Exception contentSearchingException = null;
            GenericEventHandler<ITrack, IEnumerable<IContentInfo>> onContentInfoLoaded = (track, contentInfos) => {
                // The controller raises these events for any track it loads, so only results for
                // the current track's native track release the wait.
                if (track == this.CurrentTrack.NativeTrack) {
                    this._contentInfos = contentInfos;
                    waiter.Release();
                }
            };
            GenericEventHandler<ITrack, Exception> onTrackLoadingErrorOccurred = (track, exception) => {
                if (track == this.CurrentTrack.NativeTrack) {
                    contentSearchingException = exception;
                    waiter.Release();
                }
            };
            // Handlers are attached before Enqueue so a result raised during the call still
            // releases the wait. They are removed after the wait so later loads do not affect this
            // run. Sources of the previous track are dropped first, so a failed search can't
            // leave them to the player initialization task.
            this._contentInfos = null;
            _contentLoadController.ContentInfoLoaded += onContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred += onTrackLoadingErrorOccurred;
            _contentLoadController.Enqueue(CurrentTrack.NativeTrack, highestPriority: true);
            var waitResult = waiter.Wait(TrackPlayer.ContentSearchTimeout);
            _contentLoadController.ContentInfoLoaded -= onContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred -= onTrackLoadingErrorOccurred;
            // A timeout fails the task, and TaskManagerErrorOccured handles it. A load error or an
            // empty result is reported here instead, and TrySkip moves to another track.
            if (waitResult == DelegatedWaitingTask.WaitResult.Timeout) {
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable, new TimeoutException("Content info searching timeout"));
            }
            if (waitResult == DelegatedWaitingTask.WaitResult.Released) {
                if (contentSearchingException != null) {
                    this.NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable, contentSearchingException));
                    this.TrySkip();
                } else if (this._contentInfos == null || this._contentInfos.FirstOrDefault() == null) {
                    this.NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable));
                    this.TrySkip();
                } else {
                    this.NotifyOnContentFound(this._contentInfos);
                }
            }
        }

        private void PlayerInitializationTaskHandler(object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) {
            Exception playerInitializationException = null;
            // Initialization succeeds when the content player reports IsInitialized as true, and
            // fails when it raises an error; either one releases the wait.
            PropertyChangedEventHandler onContentPlayerOnPropertyChanged = (s, args) => {
                if (args.PropertyName == "IsInitialized" && this._contentPlayer.IsInitialized) {
                    waiter.Release();
                }
            };
            GenericEventHandler<Exception> onContentPlayerOnErrorOccured = (exception) => {
                playerInitializationException = exception;
                waiter.Release();
            };
            // Attached before Initialize so that a notice raised during that call still releases
            // the wait.
            this._contentPlayer.PropertyChanged += onContentPlayerOnPropertyChanged;
            this._contentPlayer.ErrorOccured += onContentPlayerOnErrorOccured;
            // SelectContentInfo picks one source from the list found by the content search task.
            this._contentPlayer.Initialize(this.SelectContentInfo(this._contentInfos));
            var waitResult = waiter.Wait(TrackPlayer.PlayerInitializationTimeout);
            this._contentPlayer.PropertyChanged -= onContentPlayerOnPropertyChanged;
            this._contentPlayer.ErrorOccured -= onContentPlayerOnErrorOccured;
            // Timeouts and player errors are thrown before the cancellation check, so they reach
            // TaskManagerErrorOccured even for a cancelled session.
            if (waitResult == DelegatedWaitingTask.WaitResult.Timeout) {
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.PlayerInitializationFailed, new TimeoutException());
            }
            if (playerInitializationException != null) {
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.PlayerInitializationFailed, playerInitializationException);
            }
            // A cancelled initialization stops here, without marking the player ready or reporting
            // timing.
            if (isCancellation) {
                return;
            }
            this.IsInitialization = false;
            this.IsInitialized = true;
            // Playback starts only if Play was requested before or during initialization. Success
            // resets the skip count, so a later failure gets the full allowance.
            if (this.IsPlayed) {
                this._skipCount = 0;
                this._contentPlayer.Play();
            }
            this._initializationTimer.Stop();
            if (this.InitializationFinished != null) {
                // Reports the elapsed time in seconds; for example, an initialization of two and a
                // half seconds reports 2.5.
                this.InitializationFinished(this._currentTrack, this._initializationTimer.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Any task failure leaves the player not initialized and not playing. Exceptions that are
        /// not already TrackPlayerException are wrapped as CommonError.
        /// </summary>
        private void TaskManagerErrorOccured(object sender, Exception exception) {
            this.IsInitialization = false;
            this.IsInitialized = false;
            this.IsPlayed = false;
            if (exception is TrackPlayerException) {
                this.NotifyErrorOccured(exception);
            } else {
                this.NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.CommonError, exception));
            }
        }

        /// <summary>
        /// Prefers the "HistoryStorageProvider" source, then the "vk.com" source, then the first
        /// one listed. First throws when the sequence is empty.
        /// </summary>
        private IContentInfo SelectContentInfo(IEnumerable<IContentInfo> contentInfos) {
            var contentInfo = contentInfos.FirstOrDefault(c => c.ProviderId == "HistoryStorageProvider");
            if (contentInfo != null) {
                return contentInfo;
            }
            contentInfo = contentInfos.FirstOrDefault(c => c.ProviderId == "vk.com");
            if (contentInfo == null) {
                contentInfo = contentInfos.First();
            }
            return contentInfo;
        }

        /// <summary>
        /// Has no tracks and yields null in both directions. It only stores the current track and
        /// raises change notices, so the player works before a real playlist iterator is assigned.
        /// </summary>
        private class DummyPlaylistIterator : IPlaylistIterator, INotifyPropertyChanged {
            private Track _currentTrack;

            public bool HasNextTrack {
                get {
                    return false;
                }
            }

            public bool HasPreviousTrack {
                get {
                    return false;
                }
            }

            public Track CurrentTrack {
                get {
                    return this._currentTrack;
                }
                set {
                    if (this._currentTrack == value) {
                        return;
                    }
                    this._currentTrack = value;
                    var handler = this.PropertyChanged;
                    if (handler != null) {
                        handler(this, new PropertyChangedEventArgs("CurrentTrack"));
                    }
                }
            }

            public bool IsCurrentTrackLast {
                get {
                    return false;
                }
            }

            public Track GetNextTrack() {
                return null;
            }

            public Track GetPreviousTrack() {
                return null;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// The direction TrySkip uses to move on after a failed content search.
        /// </summary>
        internal enum SkipDirection {
            Prev,
            Next
        }
    }
}
