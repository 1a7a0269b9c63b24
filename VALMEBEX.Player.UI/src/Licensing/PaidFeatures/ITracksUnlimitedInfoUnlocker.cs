/*
 * Events requesting a close, a one-day payment or a single-time payment from the unlimited-tracks
 * info flow.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface ITracksUnlimitedInfoUnlocker
    {
        event EventHandler CloseRequested;

        event EventHandler OneDayPaymentRequested;

        event EventHandler SingleTimePaymentRequested;
    }
}
