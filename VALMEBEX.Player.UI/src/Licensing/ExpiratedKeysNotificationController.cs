/*
 * Tells the user when the licence key has expired: on each licence update that finds the key
 * expired, the key-expired dialog is shown on the UI thread, once per expiry.
 */
using System;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.Licensing
{
    public class ExpiratedKeysNotificationController
    {
        private readonly IPaidFeaturesContext _paidFeaturesContext;
        private readonly ILicenseChecker _licenseChecker;
        private bool _isNotified;

        public ExpiratedKeysNotificationController(IPaidFeaturesContext paidFeaturesContext, ILicenseChecker licenseChecker)
        {
            _paidFeaturesContext = paidFeaturesContext;
            _licenseChecker = licenseChecker;
            _licenseChecker.LicenseUpdated += OnLicenseUpdated;
        }

        private void OnLicenseUpdated(object sender, EventArgs e)
        {
            if (!_licenseChecker.IsKeyExpired)
            {
                _isNotified = false;
                return;
            }

            if (!_isNotified)
            {
                _isNotified = true;
                _paidFeaturesContext.TracksLimitDialogController.ShowKeyExpiredDialog();
            }
        }
    }
}
