using System;
using System.Runtime.Serialization;

namespace VALMEBEX.Clock.MFToolkit.Net.Ntp
{
	/// <summary>
	/// Сбои при работе клиента NTP
	/// </summary>
	[Serializable()]
	class NtpClientException : Exception
	{
		/// <summary>
		/// Сообщения
		/// </summary>
		static readonly string[] ErrorMessages =
		{
			"",
			"Timeout period for connect is exceeded",
			"Timeout period for send request is exceeded",
			"Timeout period for receive response is exceeded",
			"Could not resolve server's IP address",
			"Operation is canceled",
		};

		public NtpClientException(NtpClientCode code) : base(ErrorMessages[(int)code])
		{
			Code = code;
		}

		public NtpClientException()
			: this(NtpClientCode.Succeeded)
		{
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

		/// <summary>
		/// Код сбоя
		/// </summary>
		public readonly NtpClientCode Code;
	}
}
