/*
 * Reports that setting up a named application context failed, and keeps that name in ContextName
 * whichever constructor is used. The short constructors build the message from a fixed format,
 * while the others take the caller's message. Both kinds can wrap the exception that caused the
 * failure.
 */
using System;

namespace VALMEBEX.Player.UI.Contexts
{
    internal class ContextInitializationException : Exception
    {
        /// <summary>
        /// {0} receives the context name, so "Search" gives "Context 'Search' initialization
        /// failed."
        /// </summary>
        private const string DefaultMessageFormat = "Context '{0}' initialization failed.";

        public ContextInitializationException(string contextName)
            : base(string.Format(DefaultMessageFormat, contextName))
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, Exception innerException)
            : base(string.Format(DefaultMessageFormat, contextName), innerException)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message)
            : base(message)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message, Exception innerException)
            : base(message, innerException)
        {
            ContextName = contextName;
        }

        public string ContextName { get; private set; }
    }
}
