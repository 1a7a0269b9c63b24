/*
 * Keeps the list of keys whose term has run out. Restart re-reads the licence and adds the stored
 * key when the checker finds it expired.
 */
using System.Collections.Generic;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.Licensing
{
    public class ExpiratedKeysController
    {
        private readonly IApplicationContext _applicationContext;
        private readonly ILicenseChecker _licenseChecker;

        public ExpiratedKeysController(IApplicationContext applicationContext, ILicenseChecker licenseChecker)
        {
            _applicationContext = applicationContext;
            _licenseChecker = licenseChecker;
            ExpiredKeys = new List<string>();
        }

        public List<string> ExpiredKeys { get; private set; }

        public void Restart()
        {
            _licenseChecker.UpdateLicense();
            var key = _applicationContext.GlobalContext.SystemSettings.PaidFeaturesLicenseKey;
            if (_licenseChecker.IsKeyExpired && !ExpiredKeys.Contains(key))
            {
                ExpiredKeys.Add(key);
            }
        }
    }
}
