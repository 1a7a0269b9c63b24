/*
 * A track held locally, with its source, download info, byte size and Uri.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public interface ILocalTrack : ITrack
    {
        LocalTrackSource Source { get; }
        string DownloadInfo { get; }
        long TotalBytes { get; }
        string Uri { get; }
    }
}
