/*
 * The album download feature. It is unlocked by inviting a friend or by a licence: RequestUnlock
 * shows the invite window until the user leaves it, going on to the purchase flow when the user
 * turns to buying. An accepted invitation tells every listener to check the licence status again.
 */
using System;
using System.Windows;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels;
using VALMEBEX.Player.UI.Views;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public class AlbumDownloadFeature : IPaidFeature
    {
        private readonly IApplicationContext _applicationContext;

        public AlbumDownloadFeature(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
        }

        public void RequestUnlock()
        {
            var viewModel = new InviteFriendViewModel(_applicationContext);
            var view = new InviteFriendView { DataContext = viewModel, Owner = Application.Current.MainWindow };
            var isBuyRequested = false;
            EventHandler close = (s, e) => view.Close();
            EventHandler buy = (s, e) =>
            {
                isBuyRequested = true;
                view.Close();
            };
            viewModel.ExitRequested += close;
            viewModel.ChangeAlternativeRequested += buy;
            try
            {
                view.ShowDialog();
            }
            finally
            {
                viewModel.ExitRequested -= close;
                viewModel.ChangeAlternativeRequested -= buy;
                viewModel.Deinitialize();
                view.DataContext = null;
            }

            if (isBuyRequested)
            {
                _applicationContext.PaidFeaturesContext.TracksUnlimitedFeature.RequestUnlock();
            }
        }

        public void NotifyInvitationAccepted()
        {
            Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.UpdateLicenseStatus, null);
        }
    }
}
