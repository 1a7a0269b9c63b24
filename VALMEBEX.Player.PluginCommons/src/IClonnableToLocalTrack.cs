/*
 * Lets a track produce a local copy of itself, typed as ITrack.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public interface IClonnableToLocalTrack
    {
        ITrack CloneToLocal();
    }
}
