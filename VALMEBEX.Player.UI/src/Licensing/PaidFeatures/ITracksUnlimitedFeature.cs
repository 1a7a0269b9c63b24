/*
 * An unlimited-tracks feature that exposes only an unlock request.
 */
namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface ITracksUnlimitedFeature
    {
        void RequestUnlock();
    }
}
