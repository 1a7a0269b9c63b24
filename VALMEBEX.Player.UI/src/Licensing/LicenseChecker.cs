/*
 * The paid build's licence checker. A key is verified by the maker's licence server, which this
 * build cannot reach, so every key is refused: CheckKey is false, no key is an expiration key and
 * the licence is never valid. Around that it works from the stored data: UpdateLicense re-reads
 * the stored key and activation date and raises LicenseUpdated, a stored key is expired once a day
 * has passed since its activation (the server that would tell a key's kind cannot be asked), and
 * the free album downloads are counted in the system settings until an invitation is accepted.
 */
using System;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.Licensing
{
    public class LicenseChecker : ILicenseChecker
    {
        public static readonly TimeSpan ExpirationKeyTerm = TimeSpan.FromDays(1);

        private const int FreeAlbumsDefault = 1;

        private readonly IGlobalContext _globalContext;

        /// <param name="option">The paid build passes false; what true would change is not
        /// known, so it changes nothing.</param>
        public LicenseChecker(IGlobalContext globalContext, bool option)
        {
            _globalContext = globalContext;
            Read();
        }

        public event EventHandler LicenseUpdated;

        public bool IsLicenseValid { get; private set; }

        public bool IsKeyExpired { get; private set; }

        public bool IsFreeAlbumDownloadExpired
        {
            get
            {
                return _globalContext.SystemSettings.IsInvitationAccepted != true
                       && (_globalContext.SystemSettings.FreeAlbumsCount ?? FreeAlbumsDefault) <= 0;
            }
        }

        public void UpdateLicense()
        {
            Read();
            var handler = LicenseUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Refuses every key: the licence server that verifies keys cannot be reached.
        /// </summary>
        public bool CheckKey(string key, DateTime? activationDate = null)
        {
            return false;
        }

        public void DecreaseFreeAlbumsCount()
        {
            _globalContext.SystemSettings.FreeAlbumsCount = Math.Max(0, (_globalContext.SystemSettings.FreeAlbumsCount ?? FreeAlbumsDefault) - 1);
        }

        public bool IsExpirationKey(string key)
        {
            return false;
        }

        private void Read()
        {
            var key = _globalContext.SystemSettings.PaidFeaturesLicenseKey;
            var activationDate = _globalContext.SystemSettings.KeyActivationDate;

            IsKeyExpired = !string.IsNullOrEmpty(key) && activationDate != null
                           && activationDate.Value + ExpirationKeyTerm <= DateTime.Now;
            IsLicenseValid = !string.IsNullOrEmpty(key) && CheckKey(key, activationDate) && !IsKeyExpired;
        }
    }
}
