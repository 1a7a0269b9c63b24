/*
 * Carries no data; raising BufferingStarted itself signals that buffering began.
 */
using System;

namespace VALMEBEX.Player.PluginCommons
{
    public class BufferingEventArgs : EventArgs
    {
    }
}
