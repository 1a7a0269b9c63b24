using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VALMEBEX.Clock.MFToolkit.Net.Ntp
{
    /// <summary>
    /// Коды клиента NTP
    /// </summary>
    enum NtpClientCode
    {
        /// <summary>
        /// Успешно
        /// </summary>
        Succeeded,
		
		/// <summary>
		/// Превышен таймаут подключения
		/// </summary>
		ConnectTimeout,
		
		/// <summary>
		/// Превышен таймаут отсылания запроса
		/// </summary>
		SendTimeout,
		
		/// <summary>
		/// Превышен таймаут приема ответа
		/// </summary>
		ReceiveTimeout,
		
		/// <summary>
		/// Не удалось разрешить IP-адрес сервера
		/// </summary>
		CouldNotResolveIp,
		
		/// <summary>
		/// Операция была отменена
		/// </summary>
		Canceled,
    }

	/// <summary>
	/// Implements the client part of the Network Time Protocol (NTP)
	/// which is used to synchronize computer clocks on the Internet.
	/// 
	/// See 'Network Time Protocol (Version 3)', RFC 1305
	/// </summary>
	static class NtpClient
	{
		private const string DefNtpServer = @"time-a.nist.gov";
		
		/// <summary>
		/// Get the current time from the default NTP Server
		/// </summary>
		/// <param name="timeout">The connection timeout in milliseconds</param>
		/// <returns>The current time from the NTP server</returns>
		public static DateTime GetNetworkTime(WaitHandle cancelEvent, int timeout = -1)
		{
			return GetNetworkTime(DefNtpServer, cancelEvent, timeout);
		}

		/// <summary>
		/// Get the current time from the specified NTP Server
		/// </summary>
		/// <param name="timeout">The connection timeout in milliseconds</param>
		/// <returns>The current time from the NTP server</returns>
		public static DateTime GetNetworkTime(string ntpServer, WaitHandle cancelEvent, int timeout = -1)
		{
			try
			{
				// find NTP server IP
				var addresses = Dns.GetHostEntry(ntpServer).AddressList;
				if (addresses == null || addresses.Length == 0)
				{
					throw new NtpClientException(NtpClientCode.CouldNotResolveIp);
				}

				// connect to remote server
				IPEndPoint ep = new IPEndPoint(addresses[0], 123);
				return GetNetworkTime(ep, cancelEvent, timeout);
			}
			catch(SocketException)
			{
				throw new NtpClientException(NtpClientCode.CouldNotResolveIp);
			}
		}

		public static DateTime GetNetworkTime(IPEndPoint ep, WaitHandle cancelEvent, int timeout = -1)
		{
			using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				IAsyncResult res = s.BeginConnect(ep, null, null);
				var index = WaitHandle.WaitAny(new[] { res.AsyncWaitHandle, cancelEvent }, timeout);
				switch (index)
				{
					case WaitHandle.WaitTimeout:
						throw  new NtpClientException(NtpClientCode.ConnectTimeout);

					case 1:
						throw new NtpClientException(NtpClientCode.Canceled);
				}
				s.EndConnect(res);
				
				// proper NTP request packet is 48 bytes long
				var ntpData = new byte[48];

				// RFC 2030 -> LI, VN, Mode values (leap indicator, version number, mode)
				// leap indicator =0 (no warning)
				// version number = 3 (IPv4 only)
				// mode = 3 (client mode)
				ntpData[0] = 0x1B;

				for (int i = 1; i < 48; i++)
				{
					//clear rest 47 bytes
					ntpData[i] = 0;
				}

				res = s.BeginSend(ntpData, 0, ntpData.Length, SocketFlags.None, null, null);
				index = WaitHandle.WaitAny(new[] { res.AsyncWaitHandle, cancelEvent }, timeout);
				switch(index)
				{
					case WaitHandle.WaitTimeout:
						throw new NtpClientException(NtpClientCode.SendTimeout);

					case 1:
						throw new NtpClientException(NtpClientCode.Canceled);
				}
				s.EndSend(res);

				// Now, start to receive data from NTP server

				res = s.BeginReceive(ntpData, 0, ntpData.Length, SocketFlags.None, null, null);
				index = WaitHandle.WaitAny(new[] { res.AsyncWaitHandle, cancelEvent }, timeout);
				switch (index)
				{
					case WaitHandle.WaitTimeout:
						throw new NtpClientException(NtpClientCode.ReceiveTimeout);

					case 1:
						throw new NtpClientException(NtpClientCode.Canceled);
				}
				s.EndReceive(res);
				
				// Server transmit timestamp is in bytes 40-47
				// We'll ignore the rest of the packet

				var intPart = 0UL;
				var fractPart = 0UL;
                
				// high 4 bytes of timestamp are seconds
				for (int i = 0; i <= 3; i++)
				{
					intPart = 256 * intPart + ntpData[40 + i];
				}
				
				// low 4 bytes of timestamp are fractional = second/2^32
				for (int i = 4; i <= 7; i++)
				{
					fractPart = 256 * fractPart + ntpData[40 + i];
				}
				
				//convert to milliseconds
				fractPart = fractPart * 1000UL / 0x100000000UL;

				// compute time as timespan
				TimeSpan ts = TimeSpan.FromTicks((long)(intPart * 1000UL + fractPart)*10000);

				// base for the timestamp = 1 January 1900 midnight
				DateTime dt = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

				// в ntpData содержится время передачи пакета сервером
				return dt+ts;
			}
		}
	}
}
