/*
 * Declares a playback engine for Track items. It covers transport calls (play, pause, seek, stop,
 * cancel, next, previous, restart), state flags, position, duration and downloaded time, volume,
 * repeat mode, and the playlist and iterator that supply tracks. Results arrive through events:
 * playback start, playlist update, automatic advance to the next track, initialization finished
 * with a track and a number, errors, found content info and buffering start. Property changes are
 * reported through INotifyPropertyChanged.
 */
namespace VALMEBEX.Player.Logic.Playback.Base
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;

    using VALMEBEX.Player.Logic.Models;
    using VALMEBEX.Player.PluginCommons;

    public interface ITrackPlayer : INotifyPropertyChanged
    {
        bool IsInitialization { get; }
        bool IsInitialized { get; }

        void Play();
        void Pause();
        void Seek(TimeSpan position);
        void Stop();
        void Cancel();
        void Next();
        void Previous();
        void RestartCurrentTrack();

        bool IsPlayed { get; }
        bool IsFinished { get; }
        bool IsBuffering { get; }
        bool IsRepeatMode { get; set; }

        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        TimeSpan Downloaded { get; }

        double Volume { get; set; }

        IPlaylistIterator PlaylistIterator { get; set; }
        IPlaylist Playlist { get; set; }

        Track CurrentTrack { get; set; }

        event Action<Track> PlaybackStarted;
        event Action PlaylistUpdated; 
        event Action NextTrackAutoExecuted;
        event Action<Track, double> InitializationFinished;
        event GenericEventHandler<object, Exception> ErrorOccured;
        event GenericEventHandler<object, IEnumerable<IContentInfo>> ContentInfoFound;
        event EventHandler<BufferingEventArgs> BufferingStarted;
    }
}
