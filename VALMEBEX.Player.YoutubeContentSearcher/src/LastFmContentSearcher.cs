/*
 * Resolves a track to YouTube content on a background task by reading a video id from a
 * LastFmTrack and fetching entries for it directly. Outcomes are reported only through events.
 * Completed carries one content info, or a null result when the track is not a LastFmTrack or has
 * no video id, and ErrorOccured carries any exception. IsSearching is true while the task runs.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using global::VALMEBEX.Miscellaneous.Tools;
    using global::VALMEBEX.Player.Logic.Search;
    using global::VALMEBEX.Player.PluginCommons;
    using global::VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher;
    using global::GoCartMonad;

    public class LastFmContentSearcher : IContentSearcher
    {
        private readonly YoutubeContentSearchContext _searchContext;

        public LastFmContentSearcher(YoutubeContentSearchContext searchContext)
        {
            _searchContext = searchContext;
        }
        
        /// <summary>
        /// Returns immediately; the work runs on the default thread-pool scheduler, so events are
        /// raised on that background thread.
        /// </summary>
        public void Start(ITrack track)
        {
            new TaskFactory(TaskScheduler.Default).StartNew(() =>
                {
                    IsSearching = true;

                    try
                    {
                        // The as-cast gives null for other track types; Do receives the LastFm
                        // path and, as its second delegate, the regular-track path.
                        new Maybe<LastFmTrack>(track as LastFmTrack)
                            .Do(StartSearchLastFmTrack,
                                () => StartSearchRegularTrack(track));
                    }
                    catch (Exception exception)
                    {
                        // Every exception ends here instead of escaping the task, including the
                        // not-found one below and any thrown by Completed handlers.
                        NotifyErrorOccured(exception, track);
                    }

                    // Reached on both paths, because the catch swallows everything.
                    IsSearching = false;
                });
        }

        private void StartSearchRegularTrack(ITrack track)
        {
            OnCompleted(track, null);
        }

        private void StartSearchLastFmTrack(LastFmTrack lastFmTrack)
        {
            lastFmTrack
                .ExtractVideoId()
                .Do(videoId =>
                    {
                        var youtubeEntries = _searchContext.YoutubeDirectVideoIdEntriesProvider.GetEntries(new YoutubeUrlTrack { VideoId = videoId }, 0, 0);
                        if (youtubeEntries == null || youtubeEntries.Length == 0)
                        {
                            // A missing or empty result becomes an exception so that Start's catch
                            // reports it through ErrorOccured.
                            throw new YoutubeContentSearcherException("Youtube content not found");
                        }
                        OnCompleted(lastFmTrack, new[] { new YoutubeContentInfo("youtube.com", 0.99, 0, TimeSpan.Zero, null, youtubeEntries) });
                    }, () =>
                    {
                        OnCompleted(lastFmTrack, null);
                    });
        }

        public void Stop()
        {
        }

        public bool IsSearching { get; private set; }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;

        public event EventHandler Cancelled;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        private void NotifyErrorOccured(Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, this, exception, track);
        }

        private void OnCompleted(ITrack track, IEnumerable<IContentInfo> result)
        {
            EventsHelper.Raise(Completed, this, track, result);
        }
    }
}
