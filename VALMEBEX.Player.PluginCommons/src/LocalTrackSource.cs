/*
 * Where a local track came from; Unknown is the enum's default value.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public enum LocalTrackSource
    {
        Unknown,
        YoutubeSearch
    }
}
