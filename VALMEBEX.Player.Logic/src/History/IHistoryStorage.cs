/*
 * Stores tracks along with the content info and path passed to Add. Find returns a
 * LocalContentInfo for a track, Remove drops a track and Tracks lists the stored tracks.
 */
namespace VALMEBEX.Player.Logic.History
{
    using System.Collections.ObjectModel;
    using VALMEBEX.Player.PluginCommons;

    public interface IHistoryStorage
    {
        LocalContentInfo Find(ITrack track);
        ObservableCollection<ITrack> Tracks { get; }
        void Add(ITrack track, IContentInfo contentInfo, string path);
        void Remove(ITrack track);
    }
}
