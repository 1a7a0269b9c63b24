/*
 * Contract for queuing events and waiting until the queued events have been sent.
 */
using System.Threading;

namespace VALMEBEX.Player.SCollector
{
    public interface IStatisticsCollector
    {
        EventWaitHandle WaitForFlushHandle { get; }

        EventType LastEventType { get; }

        void CollectEvent(EventType eventType);

        void CollectEvent(EventType eventType, string data);

        bool WaitForFlush(int timeout);
    }
}
