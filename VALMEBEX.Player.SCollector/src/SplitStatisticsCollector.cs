/*
 * Passes each queued event to two senders in turn, the remote host collector first and then the
 * Google Analytics collector.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.Player.SCollector
{
    public class SplitStatisticsCollector : StatisticsCollectorBase
    {
        private IList<IStatisticsSender> _collectors;

        public SplitStatisticsCollector(Guid userId, string statisticsHost, string experimentName, ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
            _collectors = new List<IStatisticsSender>();

            var remoteStatisticsCollector = new RemoteStatisticsCollector(userId, statisticsHost, _experimentName, experimentCase);
            var googleAnalyticsCollector = new GoogleAnalyticsStatisticsCollector(userId, experimentName, experimentCase);

            _collectors.Add(remoteStatisticsCollector);
            _collectors.Add(googleAnalyticsCollector);
        }

        /// <summary>
        /// Returns true once both calls return, whatever they report. It returns false only if a
        /// sender throws, which makes the base queue send the event to both senders again.
        /// </summary>
        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                foreach (IStatisticsSender collector in _collectors)
                {
                    collector.SendEvent(eventInfo);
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
