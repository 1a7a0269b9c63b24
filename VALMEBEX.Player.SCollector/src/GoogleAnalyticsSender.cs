/*
 * Turns application events into Google Analytics event hits and posts them asynchronously, so the
 * caller is not blocked. Send maps an event to a category, action and label. GeneratePostData
 * builds the form fields, and ScheduleRequestSending starts the POST and records its task. The
 * list of in-flight tasks, guarded by _locker, lets HandleApplicationShutdown wait briefly for
 * outstanding posts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace VALMEBEX.Player.SCollector
{
    public class GoogleAnalyticsSender
    {
        /// <summary>
        /// Holds the hit fields before they are converted; Label and Value may be null and are then
        /// left out of the post.
        /// </summary>
        private class GoogleAnalyticsEvent
        {
            public string Category { get; }

            public string Action { get; }

            public string Label { get; }

            public string Value { get; }

            public GoogleAnalyticsEvent(string category, string action, string label = null, string value = null)
            {
                Category = category;
                Action = action;
                Label = label;
                Value = value;
            }
        }

        private readonly HttpClient _httpClient;
        private readonly string _googleTrackingId;
        private readonly string _googleClientId;
        private readonly string _endpoint = "https://www.google-analytics.com/collect";
        private readonly string _googleVersion = "1";
        /// <summary>
        /// Holds each started POST until its continuation removes it; it is read and changed only
        /// under _locker.
        /// </summary>
        private readonly List<Task> _runningRequests = new List<Task>();
        private readonly object _locker = new object();

        public GoogleAnalyticsSender(string trackingId, string clientId)
        {
            _httpClient = new HttpClient();
            _googleTrackingId = trackingId;
            _googleClientId = clientId;
        }

        /// <summary>
        /// Returns false, with no network traffic, for any event not listed in the switch;
        /// OpenApplicationEvent is the only one mapped, and it uses the client id as the label.
        /// True means the post was started, not that it succeeded.
        /// </summary>
        public bool Send(IEvent @event)
        {
            GoogleAnalyticsEvent googleAnalyticsEvent;

            switch (@event)
            {
                case OpenApplicationEvent _:
                    googleAnalyticsEvent = new GoogleAnalyticsEvent("BonusAfterBuyTrial", "open_application", _googleClientId);
                    break;
                default:
                    return false;
            }

            var postData = GeneratePostData(
                googleAnalyticsEvent.Category,
                googleAnalyticsEvent.Action,
                googleAnalyticsEvent.Label,
                googleAnalyticsEvent.Value);

            ScheduleRequestSending(postData);

            return true;
        }

        private void ScheduleRequestSending(IEnumerable<KeyValuePair<string, string>> postData)
        {
            var runningRequestTask = _httpClient.PostAsync(
                _endpoint,
                new FormUrlEncodedContent(postData));

            // The task is added before the continuation is attached, so even a post that has
            // already finished is removed only after it was added and cannot stay in the list.
            AddRunningRequest(runningRequestTask);
            // The continuation runs whether the post completed, faulted or was cancelled, so every
            // task leaves the list.
            runningRequestTask.ContinueWith(task =>
            {
                // ignore any errors
                var _ = task.IsFaulted;

                RemoveRunningRequest(runningRequestTask);
            });
        }

        /// <summary>
        /// Category and action must both be non-empty, or an ArgumentNullException is thrown, even
        /// for an empty string. The fields v, tid, cid, t, ec and ea are always sent; el and ev are
        /// sent only when they are not null.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GeneratePostData(
            string category,
            string action,
            string label = null,
            string value = null)
        {
            if (string.IsNullOrEmpty(category))
            {
                throw new ArgumentNullException(nameof(category));
            }

            if (string.IsNullOrEmpty(action))
            {
                throw new ArgumentNullException(nameof(action));
            }

            var result = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("v",   _googleVersion),
                new KeyValuePair<string, string>("tid", _googleTrackingId),
                new KeyValuePair<string, string>("cid", _googleClientId),
                new KeyValuePair<string, string>("t",   "event"),
                new KeyValuePair<string, string>("ec",  category),
                new KeyValuePair<string, string>("ea",  action)
            };

            if (label != null)
            {
                result.Add(new KeyValuePair<string, string>("el", label));
            }

            if (value != null)
            {
                result.Add(new KeyValuePair<string, string>("ev", value));
            }

            return result;
        }

        /// <summary>
        /// Waits at most 10 seconds for the posts recorded so far. The lock is held during the
        /// wait, so continuations calling RemoveRunningRequest block until it ends. A faulted post
        /// makes WaitAll throw, and that exception is swallowed.
        /// </summary>
        public void HandleApplicationShutdown()
        {
            try
            {
                lock (_locker)
                {
                    Task.WaitAll(
                        _runningRequests.ToArray(),
                        TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void AddRunningRequest(Task task)
        {
            lock (_locker)
            {
                _runningRequests.Add(task);
            }
        }

        private void RemoveRunningRequest(Task task)
        {
            lock (_locker)
            {
                if (_runningRequests.Contains(task))
                {
                    _runningRequests.Remove(task);
                }
            }
        }
    }
}
