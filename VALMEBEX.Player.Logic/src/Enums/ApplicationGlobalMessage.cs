/*
 * Names application-wide messages: closing, update check, license status update, stopping search
 * and search tab change.
 */
namespace VALMEBEX.Player.Logic.Enums
{
    public enum ApplicationGlobalMessage
    {
        ApplicationClosing,
        CheckForUpdates,
        UpdateLicenseStatus,
        StopSearchController,
        SearchTabChangeRequested
    }
}
