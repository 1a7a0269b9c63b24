namespace VALMEBEX.Player.Logic.Enums
{
    public enum ApplicationGlobalMessage
    {
        ApplicationClosing,
        CheckForUpdates,
        UpdateLicenseStatus,
        StopSearchController,
        SearchTabChangeRequested,
        // The names the UI sends and listens under for a licence status change: one message.
        UpdateLicenseStatusRequested = UpdateLicenseStatus,
        UpdatePaidFeatures = UpdateLicenseStatus,
        CheckLicenseStatus = UpdateLicenseStatus,
    }
}
