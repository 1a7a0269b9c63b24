/*
 * Assembles licensing, download limits, payment links, invitations and paid unlock features from
 * one application context. Everything is built in the constructor, which reads the statistics user
 * id and the system app version, so those contexts must already exist. A build toggle chooses the
 * license checker, which is then shared with both expired-key controllers and so must be assigned
 * before them. NotifyInvitationAccepted passes an accepted invitation on to the album download
 * feature only.
 */
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Licensing.PaidFeatures;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.Settings;
using Toggling;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    public class DefaultPaidFeaturesContext : IPaidFeaturesContext
    {
        private const string InvitationServiceUrl = "http://www.music-app.example/invite";

        private readonly IApplicationContext _applicationContext;
        private readonly ExpiratedKeysController _expiratedKeysController;

        private bool _isInviteFriendViewShown;

        public DefaultPaidFeaturesContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;

            InitializeContext();
        }

        public InvitationStatusChecker InvitationStatusChecker { get; private set; }

        public InvitationClient InvitationClient { get; private set; }

        public ILicenseChecker LicenseChecker { get; private set; }

        public TracksDownloadLimiter TracksDownloadLimiter { get; private set; }

        public FastSpringPaymentLinkGenerator FastSpringPaymentLinkGenerator { get; private set; }

        public ExpiratedKeysController ExpiratedKeysController { get; private set; }

        public ExpiratedKeysNotificationController ExpiratedKeysNotificationController { get; private set; }

        public IPaidFeature AlbumDownloadFeature { get; private set; }

        public ITracksUnlimitedFeature TracksUnlimitedFeature { get; private set; }

        public ITracksLimitDialogController TracksLimitDialogController { get; private set; }

        private void InitializeContext()
        {
            // The payment parameters carry the statistics user id and the app version, and both
            // are read once, here.
            var advancedPaymentLinkParameterBuilder = new FastSpringAdvancedPaymentParameterBuilder(
                            _applicationContext.StatisticsContext.UserId,
                            _applicationContext.GlobalContext.SystemSettings.AppVersion);

            InvitationStatusChecker = new InvitationStatusChecker(_applicationContext);
            InvitationClient = new InvitationClient(InvitationServiceUrl);

            // FreeBuildToggle decides the checker: when it is enabled an AlwaysValidLicenseChecker
            // is used, otherwise a LicenseChecker over the global context with false as its second
            // argument.
            if (Configuration.IsEnabled<FreeBuildToggle>())
            {
                LicenseChecker = new AlwaysValidLicenseChecker();
            }
            else
            {
                LicenseChecker = new LicenseChecker(_applicationContext.GlobalContext, false);
            }

            TracksDownloadLimiter = new TracksDownloadLimiter(_applicationContext.GlobalContext);
            FastSpringPaymentLinkGenerator = new FastSpringPaymentLinkGenerator(advancedPaymentLinkParameterBuilder);
            
            AlbumDownloadFeature = new AlbumDownloadFeature(_applicationContext);
            TracksUnlimitedFeature = new TracksUnlimitedFeature(_applicationContext);
            TracksLimitDialogController = new TracksLimitDialogController(_applicationContext);
            ExpiratedKeysController = new ExpiratedKeysController(_applicationContext, LicenseChecker);
            // This context passes itself while its constructor is still running. Because this
            // controller is built last, every other property is already set by this point.
            ExpiratedKeysNotificationController = new ExpiratedKeysNotificationController(this, LicenseChecker);
        }

        public void NotifyInvitationAccepted()
        {
            AlbumDownloadFeature.NotifyInvitationAccepted();
        }
    }
}
