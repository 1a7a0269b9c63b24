/*
 * Plays one content item through BASS: a content's playback URL is opened as a URL stream, a local
 * file (ILocalContentInfo.Path) as a file stream. Initialize reports IsInitialized, or
 * ErrorOccured when the stream can't be opened. While playing, a timer reports Position and marks
 * the track finished once the channel has stopped at its end. Volume runs from 0 to 100.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Un4seen.Bass;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Playback
{
    /// <summary>
    /// Property changes may be raised on the timer's thread as well as on the caller's, so handlers
    /// must not assume the UI thread.
    /// </summary>
    public class SleeperPlayer : IContentPlayer, IDisposable
    {
        /// <summary>
        /// Period of the position timer in milliseconds, about five updates a second.
        /// </summary>
        private const int PositionUpdateInterval = 200;

        /// <summary>
        /// Guards _stream, because the timer thread reads it while Reset, Play, Pause, Seek and
        /// Stop change or free it.
        /// </summary>
        private readonly object _streamLock = new object();
        private readonly Timer _timer;
        /// <summary>
        /// BASS stream handle; 0 means nothing is loaded, and every method that touches the channel
        /// checks for it first.
        /// </summary>
        private int _stream;
        private bool _isInitialization;
        private bool _isInitialized;
        private bool _isPlayed;
        private bool _isFinished;
        /// <summary>
        /// Set by the first successful Play after Initialize, so TrackStarted fires once per item
        /// and not again on resume; Reset clears it.
        /// </summary>
        private bool _isStarted;
        private TimeSpan _position;
        private TimeSpan _duration;
        private TimeSpan _downloaded;
        /// <summary>
        /// Kept on the 0 to 100 scale even while no stream exists, so Initialize can apply it to
        /// the next stream.
        /// </summary>
        private double _volume = 100;

        public SleeperPlayer()
        {
            // Device -1 selects the default output device, at 44100 Hz.
            Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            // Created with no due time, so it does not tick until Play starts it.
            _timer = new Timer(OnTimer);
        }

        public bool IsInitialization
        {
            get { return _isInitialization; }
            private set { SetField(ref _isInitialization, value, "IsInitialization"); }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set { SetField(ref _isInitialized, value, "IsInitialized"); }
        }

        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set { SetField(ref _isPlayed, value, "IsPlayed"); }
        }

        public bool IsFinished
        {
            get { return _isFinished; }
            private set { SetField(ref _isFinished, value, "IsFinished"); }
        }

        public bool IsBuffering
        {
            // This player always reports that it is not buffering.
            get { return false; }
        }

        public TimeSpan Position
        {
            get { return _position; }
            private set { SetField(ref _position, value, "Position"); }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            private set { SetField(ref _duration, value, "Duration"); }
        }

        /// <summary>
        /// A stream is read whole when it is opened, so all of it counts as downloaded.
        /// </summary>
        public TimeSpan Downloaded
        {
            get { return _downloaded; }
            private set { SetField(ref _downloaded, value, "Downloaded"); }
        }

        public double Volume
        {
            get { return _volume; }
            set
            {
                lock (_streamLock)
                {
                    if (_stream != 0)
                    {
                        // BASS takes volume as 0 to 1, so the value is divided by 100, e.g. 50
                        // becomes 0.5.
                        Bass.BASS_ChannelSetAttribute(_stream, BASSAttribute.BASS_ATTRIB_VOL, (float)(value / 100));
                    }
                }
                SetField(ref _volume, value, "Volume");
            }
        }

        public IContentInfo CurrentContentInfo { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event GenericEventHandler<Exception> ErrorOccured;
        public event Action TrackStarted;
        public event EventHandler<BufferingEventArgs> BufferingStarted;

        public void Initialize(IContentInfo contentInfo)
        {
            // Frees any previous stream and stops the timer, so the new item starts from a clean
            // state.
            Reset();
            CurrentContentInfo = contentInfo;
            IsInitialization = true;

            var urlProvider = contentInfo as IPlaybackUrlProvider;
            // A URL provider is preferred over a local path. Content that is neither throws
            // InvalidCastException, and null content throws NullReferenceException when Path is
            // read.
            var stream = urlProvider != null
                ? Bass.BASS_StreamCreateURL(urlProvider.PlaybackUrl, 0, BASSFlag.BASS_DEFAULT, null, IntPtr.Zero)
                : Bass.BASS_StreamCreateFile(((ILocalContentInfo)contentInfo).Path, 0L, 0L, BASSFlag.BASS_DEFAULT);
            IsInitialization = false;
            // BASS returns 0 when it cannot open the stream; ErrorOccured then gets the BASS error
            // code, and IsInitialized stays false.
            if (stream == 0)
            {
                var handler = ErrorOccured;
                if (handler != null)
                {
                    handler(new Exception("BASS stream creating has been finished with error: " + Bass.BASS_ErrorGetCode()));
                }
                return;
            }

            lock (_streamLock)
            {
                _stream = stream;
                Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, (float)(_volume / 100));
            }
            // The length in bytes is turned into seconds, e.g. 17640000 bytes of 44100 Hz 16-bit
            // stereo at 176400 bytes per second give 100 seconds.
            Duration = TimeSpan.FromSeconds(Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream)));
            Downloaded = Duration;
            IsInitialized = true;
        }

        public void Reset()
        {
            // Stopping the timer before freeing the stream keeps ticks from reading it; a tick
            // already under way sees _stream as 0 and returns without changing Position.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_streamLock)
            {
                if (_stream != 0)
                {
                    Bass.BASS_StreamFree(_stream);
                    _stream = 0;
                }
            }
            _isStarted = false;
            CurrentContentInfo = null;
            IsPlayed = false;
            IsInitialized = false;
            IsFinished = false;
            Position = TimeSpan.Zero;
            Duration = TimeSpan.Zero;
            Downloaded = TimeSpan.Zero;
        }

        public void Play()
        {
            lock (_streamLock)
            {
                // The restart flag equals IsFinished, so a finished track plays again from the
                // start while a paused one resumes; if BASS refuses to play, no state changes.
                if (_stream == 0 || !Bass.BASS_ChannelPlay(_stream, IsFinished))
                {
                    return;
                }
            }
            IsFinished = false;
            IsPlayed = true;
            // First tick at once, then one every 200 ms.
            _timer.Change(0, PositionUpdateInterval);
            if (!_isStarted)
            {
                _isStarted = true;
                var handler = TrackStarted;
                if (handler != null)
                {
                    handler();
                }
            }
        }

        /// <summary>
        /// IsPlayed is cleared before the channel halts, so a timer tick under way takes the halt
        /// for no finish.
        /// </summary>
        public void Pause()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            IsPlayed = false;
            lock (_streamLock)
            {
                if (_stream == 0)
                {
                    return;
                }
                Bass.BASS_ChannelPause(_stream);
            }
            // Read after the pause so Position shows exactly where playback stopped.
            UpdatePosition();
        }

        public void Seek(TimeSpan position)
        {
            lock (_streamLock)
            {
                if (_stream == 0)
                {
                    return;
                }
                // The position is converted from seconds to a byte offset, because BASS seeks by
                // bytes.
                Bass.BASS_ChannelSetPosition(_stream, Bass.BASS_ChannelSeconds2Bytes(_stream, position.TotalSeconds));
            }
            UpdatePosition();
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            IsPlayed = false;
            lock (_streamLock)
            {
                if (_stream == 0)
                {
                    return;
                }
                Bass.BASS_ChannelStop(_stream);
                // Rewinds the channel, so Position is set to zero without reading it back.
                Bass.BASS_ChannelSetPosition(_stream, 0);
            }
            Position = TimeSpan.Zero;
        }

        public void Dispose()
        {
            Reset();
            _timer.Dispose();
        }

        private void OnTimer(object state)
        {
            // Playback counts as finished only when the channel has stopped while IsPlayed is
            // still set; Stop clears IsPlayed before halting, so its stop is not taken for a
            // finish.
            if (UpdatePosition() && IsPlayed)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                IsPlayed = false;
                IsFinished = true;
            }
        }

        /// <summary>
        /// Reads the channel's position; returns true when the channel has stopped.
        /// </summary>
        private bool UpdatePosition()
        {
            TimeSpan position;
            bool isStopped;
            lock (_streamLock)
            {
                if (_stream == 0)
                {
                    return false;
                }
                // Both values are read under the lock, but Position is assigned after it is
                // released, so PropertyChanged handlers never run while the lock is held.
                position = TimeSpan.FromSeconds(Bass.BASS_ChannelBytes2Seconds(_stream, Bass.BASS_ChannelGetPosition(_stream)));
                isStopped = Bass.BASS_ChannelIsActive(_stream) == BASSActive.BASS_ACTIVE_STOPPED;
            }
            Position = position;
            return isStopped;
        }

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            // Equals compares values, so setting an equal TimeSpan or bool raises no
            // PropertyChanged.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
