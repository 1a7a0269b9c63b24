/*
 * Carries the exception that an info searcher's ErrorOccurred event passes to its handlers.
 */
using System;

namespace VALMEBEX.Player.PluginCommons
{
    public class ErrorOccurredEventArgs : EventArgs
    {
        public ErrorOccurredEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
