/*
 * Decides for each track whether it is blocked.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public interface ITrackFilter
    {
        bool IsBlocked(ITrack track);
    }
}
