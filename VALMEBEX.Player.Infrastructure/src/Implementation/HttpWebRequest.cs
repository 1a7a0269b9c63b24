/*
 * Wraps one System.Net.HttpWebRequest, created from the URL in the constructor, behind
 * IHttpWebRequest, passing user agent, timeout and URI reads and writes straight through to it.
 */
using System;
using System.Net;
using VALMEBEX.Player.Infrastructure.Abstract;
using SystemHttpWebRequest = System.Net.HttpWebRequest;

namespace VALMEBEX.Player.Infrastructure.Implementation
{
	internal class HttpWebRequest : IHttpWebRequest
	{
		private SystemHttpWebRequest _request;

		public HttpWebRequest(string url)
		{
			// The cast throws InvalidCastException if the URL scheme makes WebRequest.Create
			// return a request type other than HttpWebRequest.
			_request = (SystemHttpWebRequest)WebRequest.Create(url);
		}

		public string UserAgent { get { return _request.UserAgent; } set { _request.UserAgent = value; } }
		/// <summary>
		/// Timeout is in milliseconds, as on the wrapped request.
		/// </summary>
		public int Timeout { get { return _request.Timeout; } set { _request.Timeout = value; } }
		public Uri RequestUri { get { return _request.RequestUri; } }

		public WebResponse GetResponse()
		{
			return _request.GetResponse();
		}
	}
}
