using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.IO;

namespace VALMEBEX.Miscellaneous.Tools
{
    /// <summary>
    /// Helper class for making asynchronous WEB requests
    /// with configurable timeouts and number of retry attempts,
    /// cancellation and reading/writing exceptions catching.
    /// </summary>
    public class WebHelper
    {
        #region Classes
        public class WebContext
        {
            /// <summary>
            /// Content range bytes begin position.
            /// </summary>
            public long? RangeFrom = null;

            /// <summary>
            /// Content range bytes end position.
            /// 
            /// If this property is set, <see cref="RangeFrom"/> must be set too.
            /// </summary>
            public long? RangeTo = null;

            /// <summary>
            /// Default value is "GET".
            /// </summary>
            public string Method = WebRequestMethods.Http.Get;

            /// <summary>
            /// Default value is string.Empty.
            /// </summary>
            public string UserAgent = string.Empty;

            /// <summary>
            /// Default value is null.
            /// </summary>
            public string Accept = null;

            /// <summary>
            /// Default value is DecompressionMethods.None.
            /// </summary>
            public DecompressionMethods AutomaticDecompression = DecompressionMethods.None;

            /// <summary>
            /// Default value is null.
            /// </summary>
            public RequestCachePolicy CachePolicy = null;

            /// <summary>
            /// Default value is -1.
            /// </summary>
            public long ContentLength = -1;

            /// <summary>
            /// Default value is true.
            /// </summary>
            public bool KeepAlive = true;

            /// <summary>
            /// Default value is null.
            /// </summary>
            public string Referer = null;

            /// <summary>
            /// Default value is DefaultResponseTimeout.
            /// </summary>
            public int ResponseTimeout = DefaultResponseTimeout;

            /// <summary>
            /// Default value is DefaultReadWriteTimeout.
            /// </summary>
            public int ReadWriteTimeout = DefaultReadWriteTimeout;

            /// <summary>
            /// Default value is DefaultAttemptionsCount.
            /// </summary>
            public int AttemptionsCount = DefaultAttemptionsCount;

            /// <summary>
            /// Default value is DefaultAttemptionsTimeout.
            /// </summary>
            public int AttemptionsTimeout = DefaultAttemptionsTimeout;

            /// <summary>
            /// If value is set, CancellationTokenSource.Cancel() must be triggered.
            /// </summary>
            public CancellationToken Cancellation;

            public CookieContainer CookieContainer = new CookieContainer();

            public WebContext() { }

            public WebContext(WebContext webContext)
            {
                if (webContext == null) return;
                RangeFrom = webContext.RangeFrom;
                RangeTo = webContext.RangeTo;
                Method = webContext.Method;
                UserAgent = webContext.UserAgent;
                Accept = webContext.Accept;
                AutomaticDecompression = webContext.AutomaticDecompression;
                CachePolicy = webContext.CachePolicy;
                ContentLength = webContext.ContentLength;
                KeepAlive = webContext.KeepAlive;
                Referer = webContext.Referer;
                ResponseTimeout = webContext.ResponseTimeout;
                ReadWriteTimeout = webContext.ReadWriteTimeout;
                AttemptionsCount = webContext.AttemptionsCount;
                AttemptionsTimeout = webContext.AttemptionsTimeout;
                Cancellation = webContext.Cancellation;
                CookieContainer = webContext.CookieContainer;
            }
        }
        #endregion

        #region Constants
        public const int DefaultResponseTimeout = 30000;
        public const int DefaultReadWriteTimeout = 30000;
        public const int DefaultAttemptionsCount = 3;
        public const int DefaultAttemptionsTimeout = 300;//msecs
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates, but does not invoke, WEB request connection.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="webContext">
        /// WEB request connection custom parameters, can be null.
        /// 
        /// In this case, the connection will be created with appropriate values
        /// of predefined constants.
        /// </param>
        /// <returns>WEB request connection.</returns>
        public static HttpWebRequest CreateWebRequest(string url, WebContext webContext = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            if (webContext == null)
            {
                //default creation
                request.Timeout = DefaultResponseTimeout;
                request.ReadWriteTimeout = DefaultReadWriteTimeout;
            }
            else
            {
                //creating with user-defined values
                if (webContext.Method != null)
                    request.Method = webContext.Method;
                if (webContext.UserAgent != null)
                    request.UserAgent = webContext.UserAgent;
                if (webContext.Accept != null)
                    request.Accept = webContext.Accept;
                request.AutomaticDecompression = webContext.AutomaticDecompression;
                if (webContext.CachePolicy != null)
                    request.CachePolicy = webContext.CachePolicy;
                if (webContext.ContentLength >= 0)
                    request.ContentLength = webContext.ContentLength;
                request.KeepAlive = webContext.KeepAlive;
                if (webContext.Referer != null)
                    request.Referer = webContext.Referer;
                request.CookieContainer = webContext.CookieContainer;
                request.Timeout = webContext.ResponseTimeout;
                request.ReadWriteTimeout = webContext.ReadWriteTimeout;
                if (webContext.RangeFrom.HasValue)
                {
                    if (webContext.RangeTo.HasValue)
                        request.AddRange(webContext.RangeFrom.Value, webContext.RangeTo.Value);
                    else
                        request.AddRange(webContext.RangeFrom.Value);
                }
            }

            return request;
        }
        /// <summary>
        /// Creates and invokes WEB request connection.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="webContext">WEB request connection custom parameters, can be null.</param>
        /// <returns>WEB response result.</returns>
        public static HttpWebResponse GetWebResponse(string url, WebContext webContext = null)
        {
            HttpWebResponse response = null;

            AttemptAction(webContext, () =>
            {
                HttpWebRequest request = CreateWebRequest(url, webContext);
                response = GetWebResponseAsynchronously(webContext, request);
            });

            return response;
        }
        /// <summary>
        /// Creates and invokes WEB request connection ONCE.
        /// 
        /// Attemptions count is 1.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="webContext">WEB request connection custom parameters, can be null.</param>
        /// <returns>WEB response result.</returns>
        private static HttpWebResponse GetWebResponseOnce(string url, WebContext webContext = null)
        {
            HttpWebResponse response = null;

            AttemptAction(new WebContext(webContext)
            {
                AttemptionsCount = 1
            }, () =>
            {
                HttpWebRequest request = CreateWebRequest(url, webContext);
                response = GetWebResponseAsynchronously(webContext, request);
            });

            return response;
        }
        /// <summary>
        /// Gets WEB response content as bytes.
        /// Reads content until required bytes count is reached.
        /// Tries to read WEB response status if necessary.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="buffer">WEB response content bytes buffer.</param>
        /// <param name="offset">WEB response content bytes read offset.</param>
        /// <param name="size">WEB response content bytes read size.</param>
        /// <param name="webContext">WEB request connection custom parameters, can be null.</param>
        /// <param name="bytesReadCallback">Callback method, triggered each time bytes are read, can be null.</param>
        /// <returns>Actual bytes read count.</returns>
        public static int GetWebContentAsBytes(string url, byte[] buffer, int offset, int size, WebContext webContext = null, Action<int> bytesReadCallback = null)
        {
            CancellationToken token = webContext != null ? webContext.Cancellation : new CancellationToken();

            int bytesRead = 0;
            long? contentLength = null;

            AttemptAction(webContext, () =>
            {
                token.ThrowIfCancellationRequested();

                int tmpOffset;
                int tmpSize;
                WebContext tmpWebContext;

                if (contentLength == null || contentLength <= 0 || bytesRead == 0)
                {
                    tmpOffset = offset;
                    tmpSize = size;
                    tmpWebContext = webContext;
                }
                else
                {
                    tmpOffset = offset + bytesRead;
                    tmpSize = size - bytesRead;
                    tmpWebContext = new WebContext(webContext);
                    tmpWebContext.RangeFrom = (tmpWebContext.RangeFrom ?? 0) + bytesRead;
                }

                using (HttpWebResponse response = GetWebResponseOnce(url, tmpWebContext))
                {
                    if (contentLength == null)
                    {
                        bool isRangeSupported = response.GetResponseHeader("Accept-Ranges").Equals("bytes", StringComparison.OrdinalIgnoreCase);
                        contentLength = isRangeSupported ? response.ContentLength : -1;
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (contentLength <= 0)
                            bytesRead = 0;

                        int totalBytesRead = 0;
                        while (totalBytesRead != tmpSize)
                        {
                            token.ThrowIfCancellationRequested();

                            IAsyncResult asyncResult = responseStream.BeginRead(buffer, tmpOffset + totalBytesRead, tmpSize - totalBytesRead, null, null);
                            WaitAsyncAction(tmpWebContext, asyncResult, true);
                            int bytesReadOnce = responseStream.EndRead(asyncResult);
                            if (bytesReadOnce == 0) break;

                            if (bytesReadCallback != null)
                                bytesReadCallback(bytesReadOnce);

                            totalBytesRead += bytesReadOnce;
                            bytesRead += bytesReadOnce;
                        }
                    }
                }
            });

            return bytesRead;
        }
        /// <summary>
        /// Gets the entire content of WEB response as bytes array.
        /// Each time reads maximum available data.
        /// Tries to read WEB response status if necessary.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="webContext">WEB request connection custom parameters, can be null.</param>
        /// <returns>Entire content bytes.</returns>
        public static byte[] GetAllWebContentAsBytes(string url, WebContext webContext = null)
        {
            byte[] buffer = null;

            AttemptAction(webContext, () =>
            {
                using (HttpWebResponse response = GetWebResponseOnce(url, webContext))
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (response.ContentLength < 0)
                        {
                            buffer = ReadAllBufferFromStreamWithUnknownLength(responseStream, webContext);
                        }
                        else
                        {
                            buffer = new byte[response.ContentLength];
                            if (ReadBufferFromStream(responseStream, webContext, buffer, 0, buffer.Length) != buffer.Length)
                                throw new IOException("The connection was closed before the whole content was read.");
                        }
                    }
                }
            });

            return buffer;
        }
        /// <summary>
        /// Gets the entire content of WEB response as string.
        /// Each time reads maximum available data.
        /// Tries to read WEB response status if necessary.
        /// </summary>
        /// <param name="url">WEB request url.</param>
        /// <param name="webContext">WEB request connection custom parameters, can be null.</param>
        /// <returns>Entire content text.</returns>
        public static string GetAllWebContentAsText(string url, WebContext webContext = null)
        {
            byte[] buffer = GetAllWebContentAsBytes(url, webContext);

            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        #endregion

        #region Static Private Methods
        private static HttpWebResponse GetWebResponseAsynchronously(WebContext webContext, HttpWebRequest request)
        {
            IAsyncResult asyncResult = request.BeginGetResponse(null, null);
            try
            {
                WaitAsyncAction(webContext, asyncResult, false);
            }
            catch //operation canceled or timeout
            {
                try
                {
                    request.Abort();
                    HttpWebResponse response = request.EndGetResponse(asyncResult) as HttpWebResponse;
                    if (response != null)
                        response.Close();
                }
                catch { }

                throw;
            }
            return request.EndGetResponse(asyncResult) as HttpWebResponse;
        }
        private static HttpWebResponse GetWebResponseSynchronously(HttpWebRequest request)
        {
            return request.GetResponse() as HttpWebResponse;
        }
        private static int ReadBufferFromStream(Stream stream, WebContext webContext, byte[] buffer, int offset, int size)
        {
            int totalBytesRead = 0;

            CancellationToken token = webContext != null ? webContext.Cancellation : new CancellationToken();

            while (totalBytesRead != size)
            {
                token.ThrowIfCancellationRequested();

                IAsyncResult asyncResult = stream.BeginRead(buffer, offset + totalBytesRead, size - totalBytesRead, null, null);
                WaitAsyncAction(webContext, asyncResult, true);
                int bytesReadOnce = stream.EndRead(asyncResult);
                if (bytesReadOnce == 0) break;

                totalBytesRead += bytesReadOnce;
            }
            return totalBytesRead;
        }

        private static byte[] ReadAllBufferFromStreamWithUnknownLength(Stream stream, WebContext webContext)
        {
            List<Tuple<int, byte[]>> buffers = new List<Tuple<int, byte[]>>();
            byte[] tmpBuffer = new byte[65536];
            int totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = ReadBufferFromStream(stream, webContext, tmpBuffer, 0, tmpBuffer.Length)) != 0)
            {
                Tuple<int, byte[]> el = new Tuple<int, byte[]>(bytesRead, tmpBuffer);
                buffers.Add(el);
                totalBytesRead += bytesRead;

                tmpBuffer = new byte[65536];
            }

            byte[] totalBuffer = new byte[totalBytesRead];
            int toCopy = 0;
            foreach (Tuple<int, byte[]> el in buffers)
            {
                Buffer.BlockCopy(el.Item2, 0, totalBuffer, toCopy, el.Item1);
                toCopy += el.Item1;
            }

            return totalBuffer;
        }

        private static void WaitAsyncAction(WebContext webContext, IAsyncResult asyncResult, bool isReadWriteOperation)
        {
            int timeout = DefaultResponseTimeout;
            WaitHandle[] waitHandles = { asyncResult.AsyncWaitHandle };
            if (webContext != null)
            {
                timeout = isReadWriteOperation ? webContext.ReadWriteTimeout : webContext.ResponseTimeout;
                waitHandles = new WaitHandle[] { asyncResult.AsyncWaitHandle, webContext.Cancellation.WaitHandle };
            }

            int waitingResult = WaitHandle.WaitAny(waitHandles, timeout);
            if (waitingResult == 1)//cancellation
                webContext.Cancellation.ThrowIfCancellationRequested();
            if (waitingResult == WaitHandle.WaitTimeout)//timeout
                throw new TimeoutException();
        }
        private static void AttemptAction(WebContext webContext, Action action)
        {
            int maximumAttemptionsCount;
            int attemptionsTimeout;
            if (webContext != null)
            {
                maximumAttemptionsCount = webContext.AttemptionsCount;
                attemptionsTimeout = webContext.AttemptionsTimeout;
            }
            else
            {
                maximumAttemptionsCount = DefaultAttemptionsCount;
                attemptionsTimeout = DefaultAttemptionsTimeout;
            }

            #region Invalid arguments verification
            if (maximumAttemptionsCount <= 0 || attemptionsTimeout == Timeout.Infinite)
                throw new ArgumentOutOfRangeException("webContext");
            #endregion - Data verification

            ConcurrentQueue<Exception> exceptions = null;

            for (int i = 0; i < maximumAttemptionsCount; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                        exceptions = new ConcurrentQueue<Exception>();

                    exceptions.Enqueue(ex);
                }

                if (i < maximumAttemptionsCount - 1 && attemptionsTimeout != 0)
                    Thread.Sleep(attemptionsTimeout);
            }

            if (exceptions != null)
                throw new AggregateException(exceptions);
        }
        #endregion
    }
}
