/*
 * Program state the user does not edit: content switches, the genre tab's memory, the free
 * download limit's saved wait, and the licence data. The licence key, its activation date, the
 * free-limit state, the free album count and the invitation state go to the separate licence
 * registry path; the rest to the system settings path.
 */
using System;
using System.Reflection;

namespace VALMEBEX.Player.UI.Settings
{
    public class SystemSettings : RegistrySettings
    {
        private readonly string _licenseRegistryPath;

        public SystemSettings(string registryPath, string licenseRegistryPath)
            : base(registryPath)
        {
            _licenseRegistryPath = licenseRegistryPath;
        }

        /// <summary>
        /// The program's version, as the payment parameters carry it.
        /// </summary>
        public string AppVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public bool? IsYoutubeContentEnabled
        {
            get { return Get<bool>("IsYoutubeContentEnabled"); }
        }

        public bool? TagTabWasShown
        {
            get { return Get<bool>("TagTabWasShown"); }
            set { Set("TagTabWasShown", value); }
        }

        public string LastShownMusicTag
        {
            get { return GetString("LastShownMusicTag"); }
            set { SetString("LastShownMusicTag", value); }
        }

        public DateTime TracksAvailableLastUpdateTime
        {
            get { return new DateTime(Get<long>("TracksAvailableLastUpdateTime", _licenseRegistryPath) ?? 0); }
        }

        public TimeSpan TracksAvailableTimeToWait
        {
            get { return new TimeSpan(Get<long>("TracksAvailableTimeToWait", _licenseRegistryPath) ?? 0); }
        }

        public void SetTracksAvailableInfo(DateTime time, TimeSpan timeToWait)
        {
            Set<long>("TracksAvailableLastUpdateTime", time.Ticks, _licenseRegistryPath);
            Set<long>("TracksAvailableTimeToWait", timeToWait.Ticks, _licenseRegistryPath);
        }

        public string PaidFeaturesLicenseKey
        {
            get { return GetString("PaidFeaturesLicenseKey", null, _licenseRegistryPath); }
            set { SetString("PaidFeaturesLicenseKey", value, _licenseRegistryPath); }
        }

        public DateTime? KeyActivationDate
        {
            get
            {
                var ticks = Get<long>("KeyActivationDate", _licenseRegistryPath);
                return ticks == null ? (DateTime?)null : new DateTime(ticks.Value);
            }
            set { Set("KeyActivationDate", value == null ? (long?)null : value.Value.Ticks, _licenseRegistryPath); }
        }

        public int? FreeAlbumsCount
        {
            get { return Get<int>("FreeAlbumsCount", _licenseRegistryPath); }
            set { Set("FreeAlbumsCount", value, _licenseRegistryPath); }
        }

        /// <summary>
        /// The id the invitation service knows this user by; made on first use.
        /// </summary>
        public string InviterId
        {
            get
            {
                var inviterId = GetString("InviterId", null, _licenseRegistryPath);
                if (inviterId == null)
                {
                    inviterId = Guid.NewGuid().ToString("N");
                    InviterId = inviterId;
                }
                return inviterId;
            }
            set { SetString("InviterId", value, _licenseRegistryPath); }
        }

        public bool? IsInvitationAccepted
        {
            get { return Get<bool>("IsInvitationAccepted", _licenseRegistryPath); }
            set { Set("IsInvitationAccepted", value, _licenseRegistryPath); }
        }
    }
}
