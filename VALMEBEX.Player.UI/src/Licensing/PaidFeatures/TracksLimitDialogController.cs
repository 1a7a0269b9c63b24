/*
 * Shows the free-limit dialogs: the limit reached for some tracks, an album larger than the limit,
 * and an expired key. A payment chosen there opens the payment page and then the key form; the
 * "already bought" link opens the key form alone, and going back from the key form leads to the
 * unlimited-tracks offer.
 */
using System.Diagnostics;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels;
using VALMEBEX.Player.UI.Views;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public class TracksLimitDialogController : ITracksLimitDialogController
    {
        private const string OneDayButtonId = "tracksunlimitedoneday";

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
            switch (viewModel.ShowModalDialog(new BuyTracksUnlimitedInfoView()))
            {
                case BuyTracksUnlimitedInfoBaseViewModel.DialogResult.OneDayPayment:
                    _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.OneDayPaymentRequested);
                    OpenPaymentPage(OneDayButtonId);
                    ShowKeyForm();
                    break;

                case BuyTracksUnlimitedInfoBaseViewModel.DialogResult.ForeverPayment:
                    _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.ForeverPaymentRequested, "form=LimitDialog");
                    OpenPaymentPage(string.Empty);
                    ShowKeyForm();
                    break;

                case BuyTracksUnlimitedInfoBaseViewModel.DialogResult.EnterKeyFormRequested:
                    ShowKeyForm();
                    break;
            }
        }

        private void OpenPaymentPage(string buttonId)
        {
            Process.Start(_applicationContext.PaidFeaturesContext.FastSpringPaymentLinkGenerator.Generate(buttonId));
        }

        private void ShowKeyForm()
        {
            if (EnterKeyViewModel.ShowModalDialog(new EnterKeyView(), _applicationContext) == EnterKeyViewModel.DialogResult.BackToPurchase)
            {
                _applicationContext.PaidFeaturesContext.TracksUnlimitedFeature.RequestUnlock();
            }
        }
    }
}
