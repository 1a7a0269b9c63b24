/*
 * Adds a call to wipe playback history to the playlist iterator contract.
 */
namespace VALMEBEX.Player.Logic.Playback.Base
{
    using System.ComponentModel;

    public interface IShuffledPlaylistIterator : IPlaylistIterator, INotifyPropertyChanged
    {
        void WipePlaybackHistory();
    }
}
