/*
 * A feature that can be unlocked. DefaultPaidFeaturesContext forwards accepted invitations to it.
 */
namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface IPaidFeature
    {
        void RequestUnlock();

        void NotifyInvitationAccepted();
    }
}
