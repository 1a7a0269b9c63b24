/*
 * Exposes a playlist's tracks as an observable collection, so that additions and removals raise
 * change notifications.
 */
namespace VALMEBEX.Player.Logic.Playback.Base
{
    using System.Collections.ObjectModel;

    using VALMEBEX.Player.Logic.Models;

    public interface IPlaylist
    {
        ObservableCollection<Track> Tracks { get; }
    }
}
