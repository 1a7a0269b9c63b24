/*
 * Internal exception for the NTP client that carries an NtpClientCode. The code-taking constructor
 * uses the code's name as its message, and the parameterless form records Succeeded.
 */
using System;
using System.Runtime.Serialization;

namespace VALMEBEX.Clock.MFToolkit.Net.Ntp
{
    [Serializable()]
    internal class NtpClientException : Exception
    {
        public readonly NtpClientCode Code;

        public NtpClientException(NtpClientCode code) : base(code.ToString())
        {
            Code = code;
        }

        public NtpClientException()
            : base(NtpClientCode.Succeeded.ToString())
        {
            Code = NtpClientCode.Succeeded;
        }

        public NtpClientException(string message) : base(message)
        {
        }

        public NtpClientException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Only the base exception data passes through serialisation. Code is neither written nor
        /// read here, so it keeps its default value.
        /// </summary>
        protected NtpClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
