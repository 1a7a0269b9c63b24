/*
 * Checks that statistics collectors deliver events to the stubbed hosts. It covers a whole
 * session, resending after the host was down, one collector feeding both the statistics host and
 * the analytics, the running program's path, and the diagnostics reports. Delivery is in the
 * background, so Events polls the stub's record of what arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.SCollector.Properties;
using Xunit;

namespace VALMEBEX.Tests
{
    [Collection("services")]
    public class StatisticsTests
    {
        /// <summary>
        /// Queries the stub every 100 ms, up to 100 times (about ten seconds), and keeps the events
        /// whose field equals value. It stops once atLeast are found; otherwise it returns the
        /// last, shorter list so the asserts show what did arrive.
        /// </summary>
        private static JObject[] Events(string source, string field, string value, int atLeast)
        {
            JObject[] found = null;
            for (var i = 0; i < 100; i++)
            {
                found = JArray.Parse(ServicesFixture.Admin("events?source=" + source))
                    .Cast<JObject>().Where(e => (string)e[field] == value).ToArray();
                if (found.Length >= atLeast)
                    break;
                Thread.Sleep(100);
            }
            return found;
        }

        [Fact]
        public void RemoteCollectorSendsEachEventOfTheSessionToTheStatisticsHost()
        {
            var userId = Guid.NewGuid();
            // A fresh user id keeps this test's events apart from the others' in the shared stub.
            var collector = new RemoteStatisticsCollector(userId, Resources.StatisticsHost, "TracksUnlimitedOneDollar", ExperimentCase.First);

            collector.CollectEvent(EventType.Search, "q=nova lark");
            collector.CollectEvent(EventType.SessionEnd);

            Assert.True(collector.WaitForFlush(10000));
            var events = Events("statistics", "user_id", userId.ToString(), 3);
            // Only Search and SessionEnd are collected, yet SessionBegin is expected first, so the
            // collector opens the session itself.
            Assert.Equal(new[] { "SessionBegin", "Search", "SessionEnd" }, events.Select(e => (string)e["event"]));
            Assert.Equal("q=nova lark", (string)events[1]["data"]);
            Assert.All(events, e => Assert.Equal("TracksUnlimitedOneDollar", (string)e["experiment_name"]));
            Assert.All(events, e => Assert.Equal("First", (string)e["case"]));
            Assert.Single(events.Select(e => (string)e["session_id"]).Distinct());
        }

        [Fact]
        public void RemoteCollectorSendsWhatWaitedOnceTheStatisticsHostAnswersAgain()
        {
            // Port 0 lets the system pick a free port, and stopping the listener leaves that port
            // closed, so the first sends fail.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var collector = new RemoteStatisticsCollector(Guid.NewGuid(), prefix, "TracksUnlimitedOneDollar", ExperimentCase.First);

            // Nothing listens yet: the ten sends of the first event fail, half a second apart.
            collector.CollectEvent(EventType.Search, "while down");
            // Six seconds outlast all ten failed attempts before the host opens.
            Thread.Sleep(6000);

            var received = new List<string>();
            using (var host = new HttpListener())
            {
                host.Prefixes.Add(prefix);
                host.Start();
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Throws once the using block disposes the listener, which ends the
                            // loop.
                            var context = host.GetContext();
                            lock (received)
                                received.Add(context.Request.QueryString["event"]);
                            var ok = Encoding.ASCII.GetBytes("ok");
                            context.Response.OutputStream.Write(ok, 0, ok.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the host stops with the test
                    }
                });

                collector.CollectEvent(EventType.Search, "back");

                Assert.True(collector.WaitForFlush(10000));
                lock (received)
                    Assert.Equal(new[] { "SessionBegin", "Search", "Search" }, received);
            }
        }

        [Fact]
        public void SplitCollectorSendsToTheStatisticsHostAndTheAnalytics()
        {
            var userId = Guid.NewGuid();
            var collector = new SplitStatisticsCollector(userId, Resources.StatisticsHost, "TracksUnlimitedOneDollar", ExperimentCase.A);

            collector.CollectEvent(EventType.DownloadTrackOk, "track");

            Assert.True(collector.WaitForFlush(10000));
            Assert.Contains(Events("statistics", "user_id", userId.ToString(), 2), e => (string)e["event"] == "DownloadTrackOk");
            var analytics = Events("analytics", "cid", userId.ToString(), 2);
            // The analytics record carries the user id as cid, the event as ea, and the experiment
            // name and case joined by a dash as ec.
            Assert.Contains(analytics, e => (string)e["ea"] == "DownloadTrackOk" && (string)e["ec"] == "TracksUnlimitedOneDollar-A");
        }

        [Fact]
        public void PlayerSendsDirectlyWhenTheHelperProgramStops()
        {
            // Under Mono the helper beside the program stops at the Windows account lookup.
            UiStart.Start();
            var statistics = UiStart.Context.StatisticsContext;

            statistics.Collector.CollectEvent(EventType.SearchInHistory, "fallback");

            // Reached through the started program's context, so this covers the collector the
            // program itself builds.
            Assert.True(statistics.Collector.WaitForFlush(10000));
            var events = Events("statistics", "user_id", statistics.UserId.ToString(), 2);
            Assert.Contains(events, e => (string)e["event"] == "SearchInHistory" && (string)e["data"] == "fallback");
            Assert.All(events, e => Assert.Equal("TracksUnlimitedOneDollar", (string)e["experiment_name"]));
        }

        [Fact]
        public void DiagnosticsReportsEachResource()
        {
            var userId = Guid.NewGuid();
            var collector = new RemoteStatisticsCollector(userId, Resources.StatisticsHost, "TracksUnlimitedOneDollar", ExperimentCase.First);

            DiagnosticResourcePinger.DiagnoseAndReport(collector);

            // Asks for five events, then keeps only the Diagnostics ones, of which four are
            // expected, indexed by i.
            var reports = Events("statistics", "user_id", userId.ToString(), 5)
                .Where(e => (string)e["event"] == "Diagnostics").Select(e => (string)e["data"]).ToArray();
            Assert.Equal(4, reports.Length);
            Assert.StartsWith("i=0&rc=200&", reports[0]);
            // Resource 1 is not checked; resource 2 must fail with ProtocolError and no response
            // code.
            Assert.Equal("i=2&exception=ProtocolError", reports[2]);
            Assert.StartsWith("i=3&rc=200&", reports[3]);
        }
    }
}
