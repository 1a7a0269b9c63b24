/*
 * Offers one shared instance for fetching web pages with HttpWebRequest, applying the optional
 * Proxy to each request. GetPage returns the body as text and hides failures. The stream methods
 * hand the open response stream to the caller, and CreateRequest only builds a request.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Concurrent;
using System.Net.Cache;



namespace VALMEBEX.Miscellaneous.Tools
{
    public class WebBrowser
    {
        #region Constants
        private const int MaxReadWriteTimeout = 5000;
        private const int MaxRequestTimeout = 5000;
        #endregion

        #region Properties
        public WebProxy Proxy { get; set; }
        #endregion

        #region  Variables
        static WebBrowser Browser = null;
        #endregion

        #region Main
        /// <summary>
        /// Sets the process-wide per-host connection limit to 100 when the shared instance is first
        /// created.
        /// </summary>
        WebBrowser()
        {
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same instance on later calls.
        /// </summary>
        public static WebBrowser Instance()
        {
            if (Browser == null)
                Browser = new WebBrowser();

            return Browser;
        }
        #endregion

        #region Get
        /// <summary>
        /// Uses 5-second response and read/write timeouts. Any exception, including a timeout or an
        /// HTTP error status, is swallowed and an empty string is returned.
        /// </summary>
        public string GetPage(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Timeout = MaxRequestTimeout;
            request.ReadWriteTimeout = MaxReadWriteTimeout;

            if (Proxy != null)
                request.Proxy = Proxy;

            string result = string.Empty;

            try
            {
                using (var responseStream = request.GetResponse().GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            result = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Reads the whole body through GetPageStream, so it inherits that method's 10-second
        /// timeout and lets exceptions propagate.
        /// </summary>
        public string GetPageITunes(string url)
        {
            return new StreamReader(GetPageStream(url)).ReadToEnd();
        }
        /// <summary>
        /// The caller is responsible for disposing the returned stream.
        /// </summary>
        public Stream GetPageStream(string url)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Timeout = 10000;

            if (Proxy != null)
                request.Proxy = Proxy;

            return request.GetResponse().GetResponseStream();
        }
        public Stream GetPageContent(string url)
        {

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = MaxRequestTimeout;
            request.ReadWriteTimeout = MaxReadWriteTimeout;

            if (Proxy != null)
                request.Proxy = Proxy;


            return request.GetResponse().GetResponseStream();
        }
        #endregion

        #region Other
        /// <summary>
        /// The request is not sent here. Redirects are turned off, so a 3xx response reaches the
        /// caller instead of being followed.
        /// </summary>
        public HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Timeout = 10000;
            request.ReadWriteTimeout = 30000;

            if (Proxy != null)
                request.Proxy = Proxy;

            request.AllowAutoRedirect = false;
            return request;
        }
        #endregion
    }

}
