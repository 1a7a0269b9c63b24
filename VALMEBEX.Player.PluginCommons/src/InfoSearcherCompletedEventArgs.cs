/*
 * Tells a Completed handler whether the search has more results; the value is fixed at
 * construction.
 */
using System;

namespace VALMEBEX.Player.PluginCommons
{
    public class InfoSearcherCompletedEventArgs : EventArgs
    {
        public InfoSearcherCompletedEventArgs(bool hasMoreResults)
        {
            HasMoreResults = hasMoreResults;
        }

        public bool HasMoreResults { get; private set; }
    }
}
