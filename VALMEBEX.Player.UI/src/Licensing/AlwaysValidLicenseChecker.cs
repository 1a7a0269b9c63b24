/*
 * The free build's checker (FreeBuildToggle on): everything is unlocked and there are no keys.
 * The paid build never creates it.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing
{
    public class AlwaysValidLicenseChecker : ILicenseChecker
    {
        public event EventHandler LicenseUpdated;

        public bool IsLicenseValid
        {
            get { return true; }
        }

        public bool IsKeyExpired
        {
            get { return false; }
        }

        public bool IsFreeAlbumDownloadExpired
        {
            get { return false; }
        }

        public void UpdateLicense()
        {
            var handler = LicenseUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public bool CheckKey(string key, DateTime? activationDate = null)
        {
            return false;
        }

        public void DecreaseFreeAlbumsCount()
        {
        }

        public bool IsExpirationKey(string key)
        {
            return false;
        }
    }
}
