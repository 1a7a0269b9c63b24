/*
 * Checks with the invitation service whether the user's invitation was accepted, once the program
 * runs and whenever asked. A stored acceptance the service does not confirm is dropped; a
 * confirmed one is stored and handed to the paid features.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;

namespace VALMEBEX.Player.UI.Tools
{
    public class InvitationStatusChecker
    {
        private readonly IApplicationContext _applicationContext;
        private InvitationClient _invitationClient;

        public InvitationStatusChecker(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;

            // Posted: the paid features context is not set until the contexts are built.
            _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Check));
        }

        /// <summary>
        /// Asks the service; the answer arrives on the UI thread.
        /// </summary>
        public void Check()
        {
            if (_invitationClient == null)
            {
                _invitationClient = _applicationContext.PaidFeaturesContext.InvitationClient;
                _invitationClient.PropertyUpdated += OnInvitationClientPropertyUpdated;
            }

            _invitationClient.UpdateIsInvitationAccepted(_applicationContext.GlobalContext.SystemSettings.InviterId);
        }

        private void OnInvitationClientPropertyUpdated(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsInvitationAccepted")
            {
                return;
            }

            var isAccepted = _invitationClient.IsInvitationAccepted == true;
            _applicationContext.GlobalContext.SystemSettings.IsInvitationAccepted = isAccepted;
            if (isAccepted)
            {
                _applicationContext.PaidFeaturesContext.NotifyInvitationAccepted();
            }
        }
    }
}
