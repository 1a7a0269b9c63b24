/*
 * The album download feature. It is unlocked by inviting a friend: RequestUnlock shows the invite
 * window until the user leaves it, and an accepted invitation tells every listener to check the
 * licence status again.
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
            EventHandler close = (s, e) => view.Close();
            viewModel.ExitRequested += close;
            try
            {
                view.ShowDialog();
            }
            finally
            {
                viewModel.ExitRequested -= close;
                view.DataContext = null;
            }
        }

        public void NotifyInvitationAccepted()
        {
            Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.UpdateLicenseStatus, null);
        }
    }
}
