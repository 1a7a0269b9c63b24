/*
 * Shields callers from failures of a collector that may live in another process. Each member calls
 * the wrapped collector inside try/catch and returns a neutral default on any error. A
 * RemotingException is taken to mean the other side is gone, so the reference is dropped for good.
 * After that, every call returns the default at once, without another remote attempt.
 */
using System.Runtime.Remoting;
using System.Threading;

namespace VALMEBEX.Player.SCollector
{
    public class SilentStatisticsCollectorWrapper : IStatisticsCollector
    {
        /// <summary>
        /// Volatile so that a null written by ProcessIpcDisconnect on one thread is seen by calls
        /// on other threads; once null, it is never set again.
        /// </summary>
        private volatile IStatisticsCollector _collector;
        private object _lockCollector;

        public SilentStatisticsCollectorWrapper(IStatisticsCollector collector)
        {
            _collector = collector;
            _lockCollector = new object();
        }

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                // Exceptions other than RemotingException are swallowed but keep the collector, so
                // a single failure does not disable later calls.
                try
                {
                    if (_collector == null)
                    {
                        return null;
                    }
                    return _collector.WaitForFlushHandle;
                }
                catch (RemotingException)
                {
                    ProcessIpcDisconnect();
                }
                catch
                {
                }
                return null;
            }
        }

        public EventType LastEventType
        {
            get
            {
                try
                {
                    if (_collector == null)
                    {
                        return EventType.SessionBegin;
                    }
                    return _collector.LastEventType;
                }
                catch (RemotingException)
                {
                    ProcessIpcDisconnect();
                }
                catch
                {
                }
                return EventType.SessionBegin;
            }
        }

        public void CollectEvent(EventType eventType)
        {
            try
            {
                if (_collector == null)
                {
                    return;
                }
                _collector.CollectEvent(eventType);
            }
            catch (RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
        }

        public void CollectEvent(EventType eventType, string data)
        {
            try
            {
                if (_collector == null)
                {
                    return;
                }
                _collector.CollectEvent(eventType, data);
            }
            catch (RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false both when the flush timed out and when no collector can be reached, so
        /// callers cannot tell the two apart.
        /// </summary>
        public bool WaitForFlush(int timeout)
        {
            try
            {
                if (_collector == null)
                {
                    return false;
                }
                return _collector.WaitForFlush(timeout);
            }
            catch (RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// After construction this is the only place that writes the field; the lock serialises
        /// disconnects handled at the same time.
        /// </summary>
        private void ProcessIpcDisconnect()
        {
            lock (_lockCollector)
            {
                _collector = null;
            }
        }
    }
}
