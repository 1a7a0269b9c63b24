/*
 * Runs one content search per Start call on a thread-pool task and reports the result through the
 * Completed, Cancelled or ErrorOccured events. The track's type picks the route. A track that is
 * an IYoutubeUrlTrack goes to the context's direct video-id provider with a fixed 0.99 value. Any
 * other track uses the context's search provider with a fixed 0.4 value, plus an optional iTunes
 * standard entry that supplies the duration. IsSearching blocks overlapping starts. Stop only
 * requests cancellation, and the token is checked once, after the lookup returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeContentSearcher : IContentSearcher
    {
        private YoutubeContentSearchContext _searchContext;
        private ITrack _track;
        private CancellationTokenSource _cancellationTokenSource;
        private const int YoutubeEntriesCount = 5;
        /// <summary>
        /// Passed as the result and processing counts to the search provider; the direct video-id
        /// route passes zeros instead.
        /// </summary>
        private const int YoutubeSortedVideoEntriesForReturn = 3;
        private const int YoutubeSortedVideoEntriesForProcessing = 5;

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event EventHandler Cancelled;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public YoutubeContentSearcher(YoutubeContentSearchContext searchContext)
        {
            _searchContext = searchContext;
            // Standard (iTunes) lookup is on by default and is checked again on each search.
            IsStandardEntrySearchingEnabled = true;
        }

        public bool IsStandardEntrySearchingEnabled { get; set; }

        public bool IsSearching { get; private set; }

        public void Start(ITrack track)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }

            if (IsSearching)
            {
                throw new InvalidOperationException("Search is already in progress");
            }

            // A new token source per search, so a cancel from an earlier run cannot cancel this
            // one.
            _cancellationTokenSource = new CancellationTokenSource();
            // Set before the task starts, so a second Start made right away throws instead of
            // starting another search.
            IsSearching = true;
            _track = track;

            // Work runs on the default scheduler, so all three events are raised on a pool thread,
            // not on the caller's thread.
            new TaskFactory(TaskScheduler.Default).StartNew(ObtainContentInfo);
        }

        private void ObtainContentInfo()
        {
            try
            {
                YoutubeContentInfo result = null;
                IYoutubeUrlTrack youtubeUrlTrack = _track as IYoutubeUrlTrack;
                if (youtubeUrlTrack == null)
                {
                    result = ObtainYoutubeContentInfoFromITrack(_track);
                }
                else
                {
                    result = ObtainYoutubeContentInfoFromIYoutubeUrlTrack(youtubeUrlTrack);
                }

                // The only cancellation check: the token never reaches the providers, so Stop
                // cannot interrupt a lookup but does cause its result to be discarded as
                // Cancelled.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                // Cleared before raising the event, so a Completed handler may call Start again.
                IsSearching = false;
                NotifySearchCompleted(_track, result);
            }
            catch (OperationCanceledException)
            {
                IsSearching = false;
                NotifyCancelled(this);
            }
            catch(Exception ex)
            {
                IsSearching = false;
                NotifyErrorOccured(this, ex, _track);
            }
        }

        public void Stop()
        {
            // Does nothing when idle or already cancelled.
            if (IsSearching && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// The standard entry is fetched first because its Duration feeds the content info. Without
        /// it the duration is TimeSpan.Zero.
        /// </summary>
        private YoutubeContentInfo ObtainYoutubeContentInfoFromITrack(ITrack track)
        {
            IStandardEntry standardEntry = null;
            if (IsStandardEntrySearchingEnabled)
            {
                standardEntry = ObtainStandardEntry();
            }

            YoutubeVideoEntry[] entries = _searchContext.YoutubeVideoEntriesProvider.GetEntries(track, YoutubeSortedVideoEntriesForReturn, YoutubeSortedVideoEntriesForProcessing);
            // A null or empty result becomes an exception, which ObtainContentInfo reports through
            // ErrorOccured.
            if (entries == null || entries.Length == 0)
            {
                throw new YoutubeContentSearcherException("Youtube content not found");
            }

            double percentage = 0.4;
            return new YoutubeContentInfo("youtube.com",
                        percentage,
                        0,
                        standardEntry != null ? standardEntry.Duration : TimeSpan.Zero,
                        standardEntry,
                        entries);
        }

        private YoutubeContentInfo ObtainYoutubeContentInfoFromIYoutubeUrlTrack(IYoutubeUrlTrack youtubeUrlTrack)
        {
            // The counts are zero because this provider builds exactly one entry and ignores them.
            YoutubeVideoEntry[] entries = _searchContext.YoutubeDirectVideoIdEntriesProvider.GetEntries(youtubeUrlTrack, 0, 0);
            if (entries == null || entries.Length == 0)
            {
                throw new YoutubeContentSearcherException("Youtube content not found");
            }

            return new YoutubeContentInfo("youtube.com", 0.99, 0, TimeSpan.Zero, null, entries);
        }

        private void NotifySearchCompleted(ITrack track, IContentInfo result)
        {
            // Completed always receives a list holding this single result.
            EventsHelper.Raise(Completed, this, track, new List<IContentInfo>() { result });
        }

        private void NotifyErrorOccured(YoutubeContentSearcher youtubeContentSearcher, Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, youtubeContentSearcher, exception, track);
        }

        private void NotifyCancelled(YoutubeContentSearcher youtubeContentSearcher)
        {
            // Cancelled is raised with null event args.
            EventsHelper.Raise(Cancelled, youtubeContentSearcher, null);
        }

        #region iTunes content searching

        /// <summary>
        /// Any failure is swallowed and yields null, so a failed iTunes lookup never fails the
        /// search; only the duration falls back to zero.
        /// </summary>
        private IStandardEntry ObtainStandardEntry()
        {
            try
            {
                return _searchContext.StandardEntryProvider.GetEntry(_track);
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
