using System;

namespace VALMEBEX.Clock.MFToolkit.Net.Ntp
{
	/// <summary>
	/// Сбои при работе клиента NTP
	/// </summary>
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

		/// <summary>
		/// Код сбоя
		/// </summary>
		public readonly NtpClientCode Code;
	}
}
