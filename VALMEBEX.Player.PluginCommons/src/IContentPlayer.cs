/*
 * The contract of a playback engine. Initialize loads one content item, and Play, Pause, Seek and
 * Stop then control it. Reset unloads it. Callers watch its state flags, position and volume
 * through change notices, and the events report errors, the start of a track and buffering.
 */
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IContentPlayer : INotifyPropertyChanged
    {
        bool IsInitialization { get; }
        bool IsInitialized { get; }
        bool IsPlayed { get; }
        bool IsFinished { get; }
        bool IsBuffering { get; }

        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        TimeSpan Downloaded { get; }
        double Volume { get; set; }

        IContentInfo CurrentContentInfo { get; }

        void Initialize(IContentInfo contentInfo);
        void Reset();
        void Play();
        void Pause();
        void Seek(TimeSpan position);
        void Stop();

        event GenericEventHandler<Exception> ErrorOccured;
        event Action TrackStarted;
        event EventHandler<BufferingEventArgs> BufferingStarted;
    }
}
