/*
 * Content that is streamed from a URL instead of opened from a local file.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public interface IPlaybackUrlProvider
    {
        string PlaybackUrl { get; }
    }
}
