/*
 * Event data that carries the exception behind an error notification; it is set once in the
 * constructor.
 */
using System;

namespace VALMEBEX.Player.AudioExtractor
{
    public class ErrorOccurredEventArg : EventArgs
    {
        public readonly Exception Exception;

        public ErrorOccurredEventArg(Exception exception)
        {
            Exception = exception;
        }
    }
}
