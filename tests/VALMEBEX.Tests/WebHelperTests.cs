/*
 * Checks how WebHelper.GetAllWebContentAsText retries against servers on loopback. It retries
 * after 500 answers and after a body cut short of its Content-Length. When the attempts run out,
 * it gives up with an AggregateException. Serve runs an HttpListener loop on a background thread
 * and reports each request's count through a callback. A raw TcpListener sends the shortened
 * answer, which HttpListener would not let the test write.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using Xunit;

namespace VALMEBEX.Tests
{
    public class WebHelperTests
    {
        /// <summary>
        /// Serves on a free loopback port: the first <paramref name="failures"/> requests get 500, the rest "content".
        /// </summary>
        private static string Serve(HttpListener listener, int failures, Action<int> counted)
        {
            // Port 0 lets the system choose a free port. The probe is stopped straight after, so
            // the HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Background, so the thread never holds the test run open. Disposing the listener
            // makes GetContext throw, and the catch ends the loop quietly.
            new Thread(() =>
            {
                var requests = 0;
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        counted(++requests);
                        var body = Encoding.UTF8.GetBytes("content");
                        // The count starts at 1, so with failures 2 the first two requests get 500
                        // and the third gets 200.
                        context.Response.StatusCode = requests > failures ? 200 : 500;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        [Fact]
        public void RetriesUntilTheServerAnswersAndGivesUpAfterTheAttempts()
        {
            var requests = 0;
            using (var listener = new HttpListener())
            {
                var url = Serve(listener, 2, count => requests = count);
                // A small AttemptionsTimeout keeps the pauses between attempts short.
                var context = new WebHelper.WebContext { AttemptionsTimeout = 10 };

                Assert.Equal("content", WebHelper.GetAllWebContentAsText(url, context));
                // Two 500 answers, then a success: three requests in all.
                Assert.Equal(3, requests);
            }

            // The first answer announces 14 bytes and closes after 7.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            requests = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = server.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            var reader = new StreamReader(stream);
                            // Reads the request up to its blank line before answering.
                            while (reader.ReadLine() != "")
                            {
                            }
                            // Both answers announce 14 bytes. The first sends "content", seven
                            // bytes, then closes. "whole content!" fills exactly 14.
                            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\nConnection: close\r\n\r\n"
                                + (++requests == 1 ? "content" : "whole content!"));
                            stream.Write(reply, 0, reply.Length);
                        }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            var shortened = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)server.LocalEndpoint).Port);
            Assert.Equal("whole content!", WebHelper.GetAllWebContentAsText(shortened, new WebHelper.WebContext { AttemptionsTimeout = 10 }));
            // One retry after the shortened body, so two requests.
            Assert.Equal(2, requests);
            server.Stop();

            using (var listener = new HttpListener())
            {
                // With int.MaxValue failures every answer is 500.
                var url = Serve(listener, int.MaxValue, count => requests = count);
                // AttemptionsCount 2 limits it to two requests before it throws.
                var context = new WebHelper.WebContext { AttemptionsTimeout = 10, AttemptionsCount = 2 };

                Assert.Throws<AggregateException>(() => WebHelper.GetAllWebContentAsText(url, context));
                Assert.Equal(2, requests);
            }
        }
    }
}
