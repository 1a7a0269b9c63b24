/*
 * Events through which the album unlock flow asks to exit, change alternative or await a key.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing.PaidFeatures
{
    public interface IAlbumFeatureUnlocker
    {
        event EventHandler ExitRequested;

        event EventHandler ChangeAlternativeRequested;

        event EventHandler SwitchKeyWaitingRequested;
    }
}
