/*
 * Steps through a playlist. It reports whether next and previous tracks exist and whether the
 * current one is last, holds a settable current track, and returns the next or previous track on
 * request.
 */
namespace VALMEBEX.Player.Logic.Playback.Base
{
    using System.ComponentModel;

    using VALMEBEX.Player.Logic.Models;

    public interface IPlaylistIterator : INotifyPropertyChanged
    {
        bool HasNextTrack { get; }
        bool HasPreviousTrack { get; }

        Track CurrentTrack { get; set; }
        bool IsCurrentTrackLast { get; }

        Track GetNextTrack();
        Track GetPreviousTrack();
    }
}
