/*
 * The settable fields of a stored track entry: URL, names, cover, source, download info and byte
 * size.
 */
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Infrastructure
{
    public interface ITrackEntry
    {
        string Url { get; set; }
        string TrackName { get; set; }
        string ArtistName { get; set; }
        string CoverUrl { get; set; }
        LocalTrackSource TrackSource { get; set; }
        string DownloadInfo { get; set; }
        long TotalBytes { get; set; }
    }
}
