/*
 * The stages a content downloader reports through its State property.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public enum ContentDownloaderState
    {
        Waiting,
        Loading,
        Paused,
        Complete,
        Cancelled,
        Error
    }
}
