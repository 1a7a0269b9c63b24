/*
 * Gathers the licensing, invitation, expired-key, download-limit, payment-link and paid-feature
 * objects behind one interface, so UI code can reach them all through a single context.
 */
using VALMEBEX.Player.UI.Licensing;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IPaidFeaturesContext
    {
        /// <summary>
        /// Объект проверки статуса ссылок. Используется для того, чтобы отфильтровать ссылки из защищенного хранилища, установленного недавно, но не активированные на сервере приглашений по какой либо причине.
        /// </summary>
        Tools.InvitationStatusChecker InvitationStatusChecker { get; }

        /// <summary>
        /// Объект обеспечивающий обмен данными с сервером проверки лицензионный ключей 
        /// </summary>
        InvitationClient InvitationClient { get; }

        /// <summary>
        /// Объект обеспечивающий проверку лицензии
        /// </summary>
        ILicenseChecker LicenseChecker { get; }

        /// <summary>
        /// Объект обеспечивающий получэение списка ключей, чей срок истек
        /// </summary>
        ExpiratedKeysController ExpiratedKeysController { get; }

        /// <summary>
        /// Объект обеспечивающий подсчет оставшегося количества скачиваний треков
        /// </summary>
        TracksDownloadLimiter TracksDownloadLimiter { get; }

        /// <summary>
        /// Объект обеспечивающий формирование ссылок на платежный сервер Fastspring
        /// </summary>
        FastSpringPaymentLinkGenerator FastSpringPaymentLinkGenerator { get; }

        /// <summary>
        /// Sits beside ExpiratedKeysController, which provides the list of expired keys; this
        /// member is typed separately for notifications.
        /// </summary>
        ExpiratedKeysNotificationController ExpiratedKeysNotificationController { get; }

        /// <summary>
        /// Album download is exposed as a plain IPaidFeature, while unlimited tracks use the more
        /// specific ITracksUnlimitedFeature type.
        /// </summary>
        Licensing.PaidFeatures.IPaidFeature AlbumDownloadFeature { get; }

        Licensing.PaidFeatures.ITracksUnlimitedFeature TracksUnlimitedFeature { get; }

        /// <summary>
        /// The dialog controller for the tracks limit sits beside TracksDownloadLimiter, which
        /// counts the remaining downloads.
        /// </summary>
        Licensing.PaidFeatures.ITracksLimitDialogController TracksLimitDialogController { get; }
        /// <summary>
        /// The only method on the interface; every other member is a read-only accessor.
        /// </summary>
        void NotifyInvitationAccepted();
    }
}
