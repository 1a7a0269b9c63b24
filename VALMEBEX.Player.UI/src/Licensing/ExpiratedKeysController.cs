/*
 * Keeps the list of keys whose term has run out and counts down to the end of the stored key's
 * term: a one-shot timer, set from the stored activation date, re-reads the licence on the UI
 * thread when the term ends, so LicenseUpdated reports the expiry. Restart re-reads the licence at
 * once and sets the timer again, e.g. after a new key was stored.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Threading;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.Licensing
{
    public class ExpiratedKeysController
    {
        private readonly IApplicationContext _applicationContext;
        private readonly ILicenseChecker _licenseChecker;
        private readonly Timer _timer;

        public ExpiratedKeysController(IApplicationContext applicationContext, ILicenseChecker licenseChecker)
        {
            _applicationContext = applicationContext;
            _licenseChecker = licenseChecker;
            ExpiredKeys = new List<string>();

            _timer = new Timer { AutoReset = false };
            _timer.Elapsed += (s, e) => _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Restart));
            StartTimer();
        }

        public List<string> ExpiredKeys { get; private set; }

        public void Restart()
        {
            _timer.Stop();
            _licenseChecker.UpdateLicense();
            var key = _applicationContext.GlobalContext.SystemSettings.PaidFeaturesLicenseKey;
            if (!_licenseChecker.IsKeyExpired)
            {
                StartTimer();
            }
            else if (!ExpiredKeys.Contains(key))
            {
                ExpiredKeys.Add(key);
            }
        }

        /// <summary>
        /// Runs the timer until the stored key's term ends; a term already over fires it at once.
        /// </summary>
        private void StartTimer()
        {
            var settings = _applicationContext.GlobalContext.SystemSettings;
            var activationDate = settings.KeyActivationDate;
            if (string.IsNullOrEmpty(settings.PaidFeaturesLicenseKey) || activationDate == null)
            {
                return;
            }

            var timeLeft = activationDate.Value + LicenseChecker.ExpirationKeyTerm - DateTime.Now;
            _timer.Interval = Math.Min(Math.Max(timeLeft.TotalMilliseconds, 1), int.MaxValue);
            _timer.Start();
        }
    }
}
