/*
 * Queues events with their offset from session start and delivers them in order on a background
 * task through the subclass's SendEvent. CollectEvent enqueues under _thisLock and signals
 * _queueWaitEvent. ProcessQueue then wakes, sends the item at the head, removes it only after a
 * successful send, and sets _queueEmptyEvent when the queue is empty. WaitForFlush and
 * WaitForFlushHandle let callers block until that happens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VALMEBEX.Player.SCollector
{
    public abstract class StatisticsCollectorBase : IStatisticsCollector, IStatisticsSender
    {
        private object _thisLock;
        private AutoResetEvent _queueWaitEvent;
        private ManualResetEvent _queueEmptyEvent;

        private bool _sessionInitialized;
        protected Guid _userId;
        protected Guid _sessionId;
        private DateTime _sessionStartTime;
        protected string _experimentName;
        protected ExperimentCase _experimentCase;
        private Queue<Tuple<EventType, TimeSpan, string>> _eventsQueue;

        protected StatisticsCollectorBase(Guid userId, string experimentName, ExperimentCase experimentCase)
        {
            _experimentName = experimentName;
            _experimentCase = experimentCase;

            _thisLock = new object();
            _eventsQueue = new Queue<Tuple<EventType, TimeSpan, string>>();
            _queueWaitEvent = new AutoResetEvent(false);
            // Starts set because an empty queue counts as flushed; CollectEvent resets it.
            _queueEmptyEvent = new ManualResetEvent(true);
            _userId = userId;
            _sessionId = Guid.NewGuid();
            _sessionStartTime = DateTime.Now;

            Task.Factory.StartNew(this.ProcessQueue);
        }

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                return _queueEmptyEvent;
            }
        }

        public EventType LastEventType
        {
            get;
            private set;
        }

        public void CollectEvent(EventType eventType)
        {
            this.CollectEvent(eventType, null);
        }

        /// <summary>
        /// The first event after construction or after SessionEnd starts a new session id and
        /// clock. If that event is not SessionBegin, a SessionBegin with an offset near zero is
        /// queued ahead of it. For example, X, then SessionEnd, then Y queues SessionBegin, X,
        /// SessionEnd, SessionBegin, Y.
        /// </summary>
        public void CollectEvent(EventType eventType, string data)
        {
            lock (_thisLock)
            {
                LastEventType = eventType;
                // Reset before enqueueing, so a waiter cannot see the flushed state while this
                // event is still pending.
                _queueEmptyEvent.Reset();

                if (!_sessionInitialized)
                {
                    _sessionId = Guid.NewGuid();
                    _sessionStartTime = DateTime.Now;
                    _sessionInitialized = true;

                    if (eventType != EventType.SessionBegin)
                    {
                        _eventsQueue.Enqueue(Tuple.Create(EventType.SessionBegin, DateTime.Now - _sessionStartTime, (string)null));
                    }
                }

                _eventsQueue.Enqueue(Tuple.Create(eventType, DateTime.Now - _sessionStartTime, data));
                _queueWaitEvent.Set();

                if (eventType == EventType.SessionEnd)
                {
                    _sessionInitialized = false;
                }
            }
        }

        public bool WaitForFlush(int timeout)
        {
            return _queueEmptyEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Drains the queue after each wake-up, and an escaping exception ends processing for good.
        /// A failed send leaves the item at the head and retries it after 500 ms. All events in one
        /// wake-up share the budget of 10 retries, so ten failures give up about 5 seconds later.
        /// The queue then waits until the next CollectEvent signals.
        /// </summary>
        private void ProcessQueue()
        {
            try
            {
                int retryCount;
                do
                {
                    _queueWaitEvent.WaitOne();

                    retryCount = 10;
                    while (retryCount > 0)
                    {
                        Tuple<EventType, TimeSpan, string> eventInfo = null;
                        lock (_thisLock)
                        {
                            if (_eventsQueue.Count > 0)
                            {
                                eventInfo = _eventsQueue.Peek();
                            }
                        }

                        if (eventInfo == null)
                        {
                            // Set only here, when the queue is seen empty; giving up after the
                            // retries leaves it reset, so WaitForFlush times out.
                            _queueEmptyEvent.Set();
                            break;
                        }

                        if (this.SendEvent(eventInfo))
                        {
                            lock (_thisLock)
                            {
                                _eventsQueue.Dequeue();
                                continue;
                            }
                        }

                        retryCount--;
                        Thread.Sleep(500);
                    }
                }
                while (true);
            }
            catch (Exception)
            {
                // let's not take it personally if logging fails
            }
        }

        public abstract bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo);
    }
}
