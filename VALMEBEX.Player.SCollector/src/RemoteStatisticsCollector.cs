/*
 * Sends each queued event to the configured statistics host as one GET request whose query carries
 * user, session, event, timing, experiment and data fields. Success is judged by the response body
 * rather than the status code, and a false result makes the base class retry.
 */
using System;
using System.IO;
using System.Net;

namespace VALMEBEX.Player.SCollector
{
    public class RemoteStatisticsCollector : StatisticsCollectorBase, IStatisticsSender
    {
        /// <summary>
        /// {0} is the host value used as it is, so it must be an absolute URL to which the query
        /// string can be appended.
        /// </summary>
        private const string SendEventRequestTemplate = "{0}?user_id={1}&session_id={2}&event={3}&time_offset={4}&experiment_name={5}&case={6}&data={7}";

        private string _destinationHost;

        public RemoteStatisticsCollector(Guid userId, string destinationHost, string experimentName, ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
            _destinationHost = destinationHost;
        }

        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    String.Format(
                        SendEventRequestTemplate,
                        _destinationHost,
                        _userId.ToString(),
                        _sessionId.ToString(),
                        eventInfo.Item1.ToString(),
                        eventInfo.Item2.TotalMilliseconds.ToString("F0"),
                        _experimentName,
                        _experimentCase.ToString(),
                        Uri.EscapeDataString(eventInfo.Item3 ?? "")));
                request.Method = "GET";

                // Error statuses normally make GetResponse throw, which returns false. A response
                // counts as accepted only if its body contains "ok" in any letter case, for
                // example "OK" or "Ok".
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string responseString = String.Empty;
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = streamReader.ReadToEnd();
                    }
                    if (!responseString.ToLowerInvariant().Contains("ok"))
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
