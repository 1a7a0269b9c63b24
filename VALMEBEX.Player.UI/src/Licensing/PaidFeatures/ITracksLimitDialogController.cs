/*
 * Shows the track-limit, huge-album and expired-key dialogs.
 */
namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface ITracksLimitDialogController
    {
        void ShowDialog(int tracksCountToUnock);

        void ShowHugeAlbumDialog();

        void ShowKeyExpiredDialog();
    }
}
