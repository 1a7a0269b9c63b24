/*
 * Sends each queued event to Google Analytics as one GET hit built from a fixed template, with the
 * experiment name and case joined into the category. Queueing and retries come from
 * StatisticsCollectorBase, which calls SendEvent.
 */
using System;
using System.IO;
using System.Net;

namespace VALMEBEX.Player.SCollector
{
    public class GoogleAnalyticsStatisticsCollector : StatisticsCollectorBase, IStatisticsSender
    {
        private const string SendEventRequestTemplate =
            "http://www.google-analytics.com/collect?" +
            "payload_data&" +
            "v=1&" +
            "tid=UA-XXXXXXXX-X&" +
            "t=event&" +
            "cid={0}&" +
            "ec={1}-{2}&" +
            "ea={3}&" +
            "ev={4}&" +
            "el={5}";

        public GoogleAnalyticsStatisticsCollector(Guid userId, string experimentName, ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
        }

        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                // cid is the user id, and ec becomes name-case, such as "X-A". ea is the EventType
                // name, ev is the session offset in whole milliseconds (1234.6 ms gives "1235"),
                // and el is the escaped data, which is empty when null.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    String.Format(
                        SendEventRequestTemplate,
                        _userId.ToString(),
                        _experimentName,
                        _experimentCase,
                        eventInfo.Item1.ToString(),
                        eventInfo.Item2.TotalMilliseconds.ToString("F0"),
                        Uri.EscapeDataString(eventInfo.Item3 ?? "")));
                request.Method = "GET";

                // Any failure, whether a non-200 status or an exception from GetResponse, returns
                // false so the base class retries.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException("Web request failed. Response code: " + response.StatusCode.ToString());
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
