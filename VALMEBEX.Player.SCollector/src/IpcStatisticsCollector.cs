/*
 * Exposes one process-wide statistics collector through .NET remoting, built once from settings
 * stored under the current user's registry hive. The static constructor reads the user id,
 * experiment name and experiment case and creates a SplitStatisticsCollector; every instance then
 * forwards to that shared object. If any setting is missing or invalid, the collector stays null
 * and every member returns a neutral default without sending anything.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace VALMEBEX.Player.SCollector
{
    using VALMEBEX.Player.SCollector.Properties;

    public class IpcStatisticsCollector : MarshalByRefObject, IStatisticsCollector
    {
        private static readonly string StatisticsHost;
        private static readonly string RegistryPathSystemSettings;
        private static readonly string UserIdKeyName;
        private static readonly string ExperimentNameKeyName;
        private static readonly string ExperimentCaseKeyName;

        /// <summary>
        /// Shared by all instances; null means setup failed, and every call then does nothing.
        /// </summary>
        private static IStatisticsCollector _collector;

        static IpcStatisticsCollector()
        {
            StatisticsHost = Resources.StatisticsHost;
            RegistryPathSystemSettings = Resources.RegistryPathSystemSettings;
            UserIdKeyName = Resources.UserIdKeyName;
            ExperimentNameKeyName = Resources.ExperimentNameKeyName;
            ExperimentCaseKeyName = Resources.ExperimentCaseKeyName;

            try
            {
                // If the subkey does not exist, OpenSubKey returns null and the first GetValue
                // call throws, which the catch below turns into a null collector.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings))
                {
                    bool isFirstStart;
                    Guid userId = IpcStatisticsCollector.GetUserId(key, out isFirstStart);
                    string experimentName = IpcStatisticsCollector.GetExperimentName(key);
                    ExperimentCase experimentCase = IpcStatisticsCollector.GetExperimentCase(key);
                    _collector = new SplitStatisticsCollector(userId, StatisticsHost, experimentName, experimentCase);
                }
            }
            catch
            {
                _collector = null;
            }
        }

        /// <summary>
        /// Holds no state of its own; every instance uses the static _collector.
        /// </summary>
        public IpcStatisticsCollector()
        {
        }

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                if (_collector == null)
                {
                    return null;
                }
                return _collector.WaitForFlushHandle;
            }
        }

        public EventType LastEventType
        {
            get
            {
                if (_collector == null)
                {
                    // SessionBegin is reported when no collector exists.
                    return EventType.SessionBegin;
                }
                return _collector.LastEventType;
            }
        }

        public void CollectEvent(EventType eventType)
        {
            this.CollectEvent(eventType, null);
        }

        public void CollectEvent(EventType eventType, string data)
        {
            if (_collector == null)
            {
                return;
            }
            _collector.CollectEvent(eventType, data);
        }

        public bool WaitForFlush(int timeout)
        {
            if (_collector == null)
            {
                // False here means nothing can be sent, so nothing was flushed.
                return false;
            }
            return _collector.WaitForFlush(timeout);
        }

        /// <summary>
        /// Throws when the value is absent, empty, not a string or not valid Guid text, which sends
        /// the static constructor into its catch.
        /// </summary>
        private static Guid GetUserId(RegistryKey key, out bool isFirstStart)
        {
            isFirstStart = false;
            string userIdStr = key.GetValue(UserIdKeyName) as string;
            if (string.IsNullOrEmpty(userIdStr))
            {
                throw new Exception("Unable to open registry key " + UserIdKeyName);
            }

            Guid result;
            if (!Guid.TryParse(userIdStr, out result))
            {
                throw new Exception("Invalid value of registry key " + UserIdKeyName);
            }

            return result;
        }

        private static string GetExperimentName(RegistryKey key)
        {
            string experimentStr = key.GetValue(ExperimentNameKeyName) as string;
            if (string.IsNullOrEmpty(experimentStr))
            {
                throw new Exception("Unable to open registry key " + ExperimentNameKeyName);
            }
            return experimentStr;
        }

        /// <summary>
        /// The stored text must name an ExperimentCase member, such as "First". This Enum.TryParse
        /// overload is case-sensitive, so "first" throws; numeric text such as "1" also parses.
        /// </summary>
        private static ExperimentCase GetExperimentCase(RegistryKey key)
        {
            string experimentCaseStr = key.GetValue(ExperimentCaseKeyName) as string;
            if (string.IsNullOrEmpty(experimentCaseStr))
            {
                throw new Exception("Unable to open registry key " + ExperimentCaseKeyName);
            }

            ExperimentCase result;
            if (!Enum.TryParse(experimentCaseStr, out result))
            {
                throw new Exception("Invalid value of registry key " + ExperimentCaseKeyName);
            }

            return result;
        }
    }
}
