/*
 * Shows the free-limit dialogs: the limit reached for some tracks, an album larger than the limit,
 * and an expired key. Choosing to pay or to enter a key there starts the unlimited-tracks flow.
 */
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels;
using VALMEBEX.Player.UI.Views;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public class TracksLimitDialogController : ITracksLimitDialogController
    {
        private readonly IApplicationContext _applicationContext;

        public TracksLimitDialogController(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
        }

        public void ShowDialog(int tracksCountToUnock)
        {
            Show(new BuyTracksUnlimitedInfoViewModel(_applicationContext, tracksCountToUnock));
        }

        public void ShowHugeAlbumDialog()
        {
            Show(new UnlimitedTracksHugeAlbumViewModel(_applicationContext));
        }

        public void ShowKeyExpiredDialog()
        {
            Show(new UnlimitedTracksTimeExpirationViewModel(_applicationContext));
        }

        private void Show(BuyTracksUnlimitedInfoBaseViewModel viewModel)
        {
            var result = viewModel.ShowModalDialog(new BuyTracksUnlimitedInfoView());
            if (result != BuyTracksUnlimitedInfoBaseViewModel.DialogResult.Close
                && result != BuyTracksUnlimitedInfoBaseViewModel.DialogResult.None)
            {
                _applicationContext.PaidFeaturesContext.TracksUnlimitedFeature.RequestUnlock();
            }
        }
    }
}
