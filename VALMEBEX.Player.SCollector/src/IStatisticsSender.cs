/*
 * Contract for delivering one event; returns whether delivery succeeded.
 */
using System;

namespace VALMEBEX.Player.SCollector
{
    public interface IStatisticsSender
    {
        bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo);
    }
}
