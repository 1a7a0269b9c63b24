/*
 * Raises BuyRequested when a purchase of unlimited tracks is asked for.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface ITracksUnlimitedUnlocker
    {
        event EventHandler BuyRequested;
    }
}
