/*
 * Measures how reachable and how fast a fixed list of search URLs are, in the background, and
 * reports one diagnostics event per URL to the given collector. DiagnoseAndReport returns at once.
 * A pool task walks the list in order, calls CheckResource for each URL, puts the URL's index in
 * front of the result and passes that query-style string to CollectEvent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.SCollector.Properties;

namespace VALMEBEX.Player.SCollector
{
    public static class DiagnosticResourcePinger
    {
        /// <summary>
        /// Order matters: a URL's position becomes the i value in its report, so inserting an entry
        /// renumbers every later one. The key lookup runs once, when the static fields are
        /// initialised.
        /// </summary>
        private static readonly string[] Resources =
        {
            string.Format("http://ws.audioscrobbler.com/2.0/?method=track.search&track=Madonna&page=1&limit=20&api_key={0}", LastFmApiKeyStorage.GetKey()),
            "https://www.youtube.com/results?search_query=madonna",
            "http://api.deezer.com/2.0/search?q=madonna",
            "https://itunes.apple.com/search?entity=song&term=madonna",
        };

        public static void DiagnoseAndReport(IStatisticsCollector collector)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => DiagnoseAndReportAsync(collector));
        }

        private static void DiagnoseAndReportAsync(IStatisticsCollector collector)
        {
            // Any exception, such as one thrown by the collector, ends the loop silently, so the
            // remaining URLs go unreported.
            try
            {
                int resourceId = 0;
                foreach (var resource in Resources)
                {
                    string report = CheckResource(resource);
                    // Produces, for example, "i=2&rc=200&rt=180&ct=420" or
                    // "i=0&exception=Timeout".
                    report = string.Format("i={0}&{1}", resourceId.ToString(), report);
                    collector.CollectEvent(EventType.Diagnostics, report);
                    resourceId++;
                }
            }
            catch (Exception) { }
        }

        private static string CheckResource(string requestUrl)
        {
            // Each value stays "-1" when its stage is not reached; for example, ct stays -1 for
            // any status other than 200.
            string responseCode = "-1";
            string responseTime = "-1";
            string contentTime = "-1";

            try
            {
                HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
                request.Method = "GET";
                request.ReadWriteTimeout = 10000;
                request.Timeout = 10000;

                // rt and ct are read from the same running stopwatch, so ct covers the status line
                // plus the whole body and is never less than rt.
                Stopwatch w = new Stopwatch();
                w.Reset();
                w.Start();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    responseCode = ((int) response.StatusCode).ToString();
                    responseTime = w.ElapsedMilliseconds.ToString();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            streamReader.ReadToEnd();
                            contentTime = w.ElapsedMilliseconds.ToString();
                        }
                    }
                }
                w.Stop();
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    ex.Response.Close();
                }
                // Timeouts after the 10-second limits, name resolution failures and error statuses
                // that GetResponse raises (ProtocolError for a 404, for example) end up here. The
                // report then carries only the WebExceptionStatus name, and closing the response
                // releases its connection.
                return string.Format("exception={0}", ex.Status);
            }
            catch (Exception)
            {
            }
            // Other exceptions fall through to this line, so the report keeps whatever values were
            // recorded before the failure.
            return string.Format("rc={0}&rt={1}&ct={2}", responseCode, responseTime, contentTime);
        }
    }
}
