/*
 * Drives the modal purchase flow for unlocking unlimited tracks: an offer dialog, then optionally
 * the payment page in the browser and the product-key dialog, repeated until the user leaves. The
 * offer dialog's view model events set request flags and close the dialog, and UnlockThroughPay
 * reads those flags after ShowDialog returns to pick the next step. The flags are instance fields
 * shared by all the private methods, and they are cleared before each pass. When the loop ends, a
 * license status check is broadcast through the mediator.
 */
using System;
using System.Diagnostics;
using System.Windows;

using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels;
using VALMEBEX.Player.UI.Views;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public class TracksUnlimitedFeature : ITracksUnlimitedFeature
    {
        private readonly IApplicationContext _applicationContext;

        private const string TracksUnlimitedFeatureButtonId = "mp3jamunlimited";

        /// <summary>
        /// Set for the whole run of RequestUnlock, so a nested or repeated call returns at once
        /// instead of opening a second flow.
        /// </summary>
        private bool _isUnlocking;
        private bool _isExitRequested;
        private bool _isBuyRequested;
        private bool _enterKeyFormRequested;
        // Typed object, not Window, so the context builds where WPF is not loaded.
        private object _currentDialog;
        private string _fastSpringPaymentLink;

        public TracksUnlimitedFeature(IApplicationContext applicationContext)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
        }

        public void RequestUnlock()
        {
            if (_isUnlocking)
            {
                return;
            }

            _isUnlocking = true;
            Reset();

            try
            {
                // Each pass shows the offer again. For example, choosing Buy opens the browser and
                // then the key form, and choosing BackToPurchase there leaves the exit flag false,
                // so the loop clears the request flags and shows the offer once more.
                while (!_isExitRequested)
                {
                    _isBuyRequested = false;
                    _enterKeyFormRequested = false;

                    UnlockThroughPay();
                }

                // Sent only when the loop ends normally; if a dialog throws, the finally block
                // still clears the guard but no check is broadcast.
                Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.UpdateLicenseStatus, null);
            }
            finally
            {
                _isUnlocking = false;
            }
        }

        public void NotifyInvitationAccepted()
        {
            throw new NotSupportedException();
        }

        private void Reset()
        {
            _isExitRequested = false;
            _isBuyRequested = false;
            _enterKeyFormRequested = false;
        }

        private void UnlockThroughPay()
        {
            ShowBuyTracksUnlimitedView();

            if (_isExitRequested)
            {
                return;
            }

            if (_isBuyRequested)
            {
                OpenFastSpringPage();
                ShowKeyForm();
                return;
            }

            if (_enterKeyFormRequested)
            {
                ShowKeyForm();
            }
        }

        private void ShowBuyTracksUnlimitedView()
        {
            var viewModel = new BuyTracksUnlimitedFeatureViewModel(_applicationContext);
            var view = new BuyTracksUnlimitedView();

            try
            {
                viewModel.BuyRequested += OnBuyRequested;
                viewModel.EnterKeyFormRequested += OnEnterKeyFormRequested;

                // The field is assigned before ShowDialog because the handlers fire while the
                // modal dialog is open and close it through this field.
                view.Owner = Application.Current.MainWindow;
                view.DataContext = viewModel;
                _currentDialog = view;
                
                view.ShowDialog();
            }
            finally
            {
                // Unsubscribing in finally stops the view model from holding this instance through
                // its handlers once the dialog is gone, even if ShowDialog throws.
                viewModel.BuyRequested -= OnBuyRequested;
                viewModel.EnterKeyFormRequested -= OnEnterKeyFormRequested;
            }

            // Closing the offer without choosing either action ends the whole flow.
            if (!_isBuyRequested && !_enterKeyFormRequested)
            {
                _isExitRequested = true;
            }
        }

        private void ShowKeyForm()
        {
            EnterKeyViewModel.DialogResult result = EnterKeyViewModel.ShowModalDialog(new EnterKeyView(), _applicationContext);

            switch (result)
            {
                // Any outcome except going back to purchase ends the flow, an accepted key
                // included, and the license check then runs.
                case EnterKeyViewModel.DialogResult.KeyAccepted:
                case EnterKeyViewModel.DialogResult.None:
                case EnterKeyViewModel.DialogResult.Cancel:
                    _isExitRequested = true;
                    break;

                case EnterKeyViewModel.DialogResult.BackToPurchase:
                default:
                    _isExitRequested = false;
                    break;
            }
        }

        private void OpenFastSpringPage()
        {
            SetupPaymentLink();
            Process.Start(_fastSpringPaymentLink);
        }

        private void SetupPaymentLink()
        {
            var fastSpringPaymentLinkGenerator = _applicationContext.PaidFeaturesContext.FastSpringPaymentLinkGenerator;
            var buttonId = string.Empty;

            // Only experiment case A passes the feature's button id to the link generator; every
            // other case passes string.Empty.
            if (_applicationContext.StatisticsContext.CurrentCase == ExperimentCase.A)
            {
                buttonId = TracksUnlimitedFeatureButtonId;
            }

            _fastSpringPaymentLink = fastSpringPaymentLinkGenerator.Generate(buttonId);
        }

        private void OnBuyRequested(object sender, EventArgs args)
        {
            CollectForeverPaymentRequestedEvent();

            _isBuyRequested = true;
            ((Window)_currentDialog).Close();
        }

        private void OnEnterKeyFormRequested(object sender, EventArgs args)
        {
            _enterKeyFormRequested = true;
            ((Window)_currentDialog).Close();
        }

        private void CollectForeverPaymentRequestedEvent()
        {
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.ForeverPaymentRequested, "form=BigBanner");
        }
    }
}
