/*
 * Abstracts an HTTP request with a settable user agent and timeout, returning a WebResponse from
 * GetResponse.
 */
using System;
using System.Net;

namespace VALMEBEX.Player.Infrastructure.Abstract
{
    public interface IHttpWebRequest
    {
        WebResponse GetResponse();
        string UserAgent { get; set; }
        int Timeout { get; set; }
        Uri RequestUri { get; }
    }	
}
