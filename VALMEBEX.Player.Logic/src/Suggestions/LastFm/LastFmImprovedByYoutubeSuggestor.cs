/*
 * Merges suggestions from two inner suggestors that run one after the other. _lastFmSuggestor gets
 * the query, and _youTubeSuggestor gets the first artist that came back, or the query itself if
 * there is none. DoWork only arms a 0.2-second timer, and the lookups run later in OnTimerElapsed.
 * That method blocks on three reset events, which the inner suggestors' Completed, Cancelled and
 * ErrorOccurred handlers set. The merged list drops albums, near-duplicate tracks and, when
 * disabled, tags. It is written to Suggestions on the GUI thread, artists first, with at most ten
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Logic.Threading;
using SimMetricsApi;
using SimMetricsMetricUtilities;

namespace VALMEBEX.Player.Logic.Suggestions.LastFm
{
    public class LastFmImprovedByYoutubeSuggestor : BaseSuggestor
    {
        /// <summary>
        /// Both the artist and the track similarity must be strictly above this for two tracks to
        /// count as duplicates.
        /// </summary>
        private const double SimilarityTreshold = 0.79;
        private const int MaxSuggestionsCount = 10;

        private readonly AbstractStringMetric _levensteinMetric;

        private ISuggestor _lastFmSuggestor;
        private ISuggestor _youTubeSuggestor;

        /// <summary>
        /// Both inner suggestors set these same events, so a signal does not say which one raised
        /// it. This works only because one inner suggestor runs at a time and the events are reset
        /// before each run.
        /// </summary>
        private ManualResetEvent _suggestorCompleted;
        private ManualResetEvent _suggestorCancelled;
        private ManualResetEvent _suggestorErrorOccurred;

        private Exception _suggestorException;

        private readonly SystemTimer _timer;

        /// <summary>
        /// Written by DoWork and read by the timer-driven run, which copies it once at its start.
        /// </summary>
        private CancellationToken _cancellationToken;

        private readonly object _runLock = new object();

        /// <summary>
        /// The timer is enabled here already, so it fires once soon after construction. That first
        /// run sees an empty Query, clears Suggestions and returns.
        /// </summary>
        public LastFmImprovedByYoutubeSuggestor(ISuggestor lastFmSuggestor, ISuggestor youTubeSuggestor)
        {
            if (lastFmSuggestor == null)
            {
                throw new ArgumentNullException("lastFmSuggestor");
            }

            if (youTubeSuggestor == null)
            {
                throw new ArgumentNullException("youTubeSuggestor");
            }

            _suggestorCompleted = new ManualResetEvent(false);
            _suggestorCancelled = new ManualResetEvent(false);
            _suggestorErrorOccurred = new ManualResetEvent(false);

            _levensteinMetric = new Levenstein();

            _lastFmSuggestor = lastFmSuggestor;
            _lastFmSuggestor.Completed += OnSuggestorCompleted;
            _lastFmSuggestor.Cancelled += OnSuggestorCancelled;
            _lastFmSuggestor.ErrorOccurred += OnSuggestorErrorOccurred;

            _youTubeSuggestor = youTubeSuggestor;
            _youTubeSuggestor.Completed += OnSuggestorCompleted;
            _youTubeSuggestor.Cancelled += OnSuggestorCancelled;
            _youTubeSuggestor.ErrorOccurred += OnSuggestorErrorOccurred;

            HashTagsEnabled = true;

            _timer = new SystemTimer(TimeSpan.FromSeconds(0.2));
            _timer.Enabled = true;
            _timer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// True by default. When false, tag suggestions are left out of the result.
        /// </summary>
        public bool HashTagsEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// The timer is stopped and unhooked first, so no new run starts while the events are being
        /// disposed. Only the event subscriptions to the inner suggestors are removed here; the
        /// suggestors themselves are left alone.
        /// </summary>
        public override void Dispose()
        {
            if (WasDisposed)
            {
                return;
            }

            _timer.Enabled = false;
            _timer.Elapsed -= OnTimerElapsed;

            if (_youTubeSuggestor != null)
            {
                _youTubeSuggestor.ErrorOccurred -= OnSuggestorErrorOccurred;
                _youTubeSuggestor.Cancelled -= OnSuggestorCancelled;
                _youTubeSuggestor.Completed -= OnSuggestorCompleted;
                _youTubeSuggestor = null;
            }

            if (_lastFmSuggestor != null)
            {
                _lastFmSuggestor.ErrorOccurred -= OnSuggestorErrorOccurred;
                _lastFmSuggestor.Cancelled -= OnSuggestorCancelled;
                _lastFmSuggestor.Completed -= OnSuggestorCompleted;
                _lastFmSuggestor = null;
            }

            if (_suggestorErrorOccurred != null)
            {
                _suggestorErrorOccurred.Dispose();
                _suggestorErrorOccurred = null;
            }

            if (_suggestorCancelled != null)
            {
                _suggestorCancelled.Dispose();
                _suggestorCancelled = null;
            }

            if (_suggestorCompleted != null)
            {
                _suggestorCompleted.Dispose();
                _suggestorCompleted = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// An empty query clears the list at once without waiting for the timer. Any other query
        /// only re-enables and resets the timer, so the fetch happens on its Elapsed event.
        /// </summary>
        protected override void DoWork(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(Query))
            {
                GuiThreadDispatcher.Instance.InvokeGuiThreadAction(Suggestions.Clear);
                return;
            }

            _cancellationToken = cancellationToken;

            _timer.Enabled = true;
            _timer.Reset();
        }

        /// <summary>
        /// Runs the two inner suggestors in sequence and then merges their results. It throws
        /// OperationCanceledException when the token is cancelled while waiting.
        /// </summary>
        private void InternalDoWork()
        {
            CancellationToken cancellationToken = _cancellationToken;

            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(Suggestions.Clear);

            if (string.IsNullOrEmpty(Query))
            {
                return;
            }

            // The events are manual-reset and stay signaled. Without this reset, a Completed
            // signal left from an earlier run would end the next wait at once.
            ResetEventsState();
            _lastFmSuggestor.UpdateSuggestions(Query);
            if (!WaitForSuggestorCompleted(cancellationToken))
            {
                // The inner suggestor is stopped before throwing, so it is no longer running when
                // a later run starts it again.
                CancelSuggestor(_lastFmSuggestor);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A second reset is needed because the first suggestor's Completed signal would
            // otherwise satisfy the wait for the second one.
            ResetEventsState();
            string youTubeQuery = BuildYoutubeSuggestorQuery(_lastFmSuggestor.Suggestions);
            _youTubeSuggestor.UpdateSuggestions(youTubeQuery);
            if (!WaitForSuggestorCompleted(cancellationToken))
            {
                CancelSuggestor(_youTubeSuggestor);
                cancellationToken.ThrowIfCancellationRequested();
            }

            PrepareAndSetupResult();
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            // Disabling the timer here makes each arming produce one run.
            _timer.Enabled = false;
            // Runs share the events and the suggestions, so a run for a newer query waits for the
            // earlier one to end.
            lock (_runLock)
            {
                try
                {
                    InternalDoWork();
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                    // A newer query or Dispose has released what this run waited on.
                }
                catch (Exception exception)
                {
                    if (!WasDisposed)
                    {
                        GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => OnErrorOccurred(exception));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false on cancellation and true on completion, and otherwise rethrows the
        /// exception stored by OnSuggestorErrorOccurred. Cancellation is checked first, so if
        /// WaitAny returns index 1 but the token was cancelled in the meantime, the result is still
        /// false.
        /// </summary>
        private bool WaitForSuggestorCompleted(CancellationToken cancellationToken)
        {
            var waitHandles = new[]
                              {
                                  cancellationToken.WaitHandle, _suggestorCompleted, _suggestorErrorOccurred
                              };
            int signaledEventIndex = WaitHandle.WaitAny(waitHandles);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (signaledEventIndex == 0)
            {
                return false;
            }

            if (signaledEventIndex == 1)
            {
                return true;
            }

            throw _suggestorException;
        }

        /// <summary>
        /// Blocks until the suggestor reports any outcome after Cancel, so a late signal cannot
        /// arrive after the next ResetEventsState.
        /// </summary>
        private void CancelSuggestor(ISuggestor suggestor)
        {
            var waitHandles = new[]
                              {
                                  _suggestorCompleted, _suggestorCancelled, _suggestorErrorOccurred
                              };

            suggestor.Cancel();

            WaitHandle.WaitAny(waitHandles);
        }

        /// <summary>
        /// Picks the Artist of the first suggestion that counts as an artist. If no suggestion
        /// does, it falls back to the current Query.
        /// </summary>
        private string BuildYoutubeSuggestorQuery(IEnumerable<Suggestion> lastFmSuggestions)
        {
            Suggestion artistSuggestion = lastFmSuggestions.FirstOrDefault(x => x.CheckIsArtist());
            if (artistSuggestion == null)
            {
                return Query;
            }

            return artistSuggestion.Artist;
        }

        /// <summary>
        /// The _lastFmSuggestor results come before the _youTubeSuggestor results, so when two
        /// tracks are similar the earlier one is kept. Anything that is not an album, track or tag
        /// is treated as an artist.
        /// </summary>
        private void PrepareAndSetupResult()
        {
            var totalResult = new List<Suggestion>(_lastFmSuggestor.Suggestions);
            totalResult.AddRange(_youTubeSuggestor.Suggestions);

            var artists = new List<Suggestion>();
            var tracks = new List<Suggestion>();
            var tags = new List<Suggestion>();

            foreach (Suggestion suggestion in totalResult)
            {
                if (suggestion.CheckIsAlbum())
                {
                    continue;
                }

                if (suggestion.CheckIsTrack())
                {
                    if (!tracks.Any(x => CheckIsTrackSuggestionsSimilar(x, suggestion)))
                    {
                        tracks.Add(suggestion);
                    }

                    continue;
                }

                if (suggestion.CheckIsTag())
                {
                    if (HashTagsEnabled)
                    {
                        tags.Add(suggestion);
                    }

                    continue;
                }

                artists.Add(suggestion);
            }

            SetupResults(artists, tracks, tags);
        }

        /// <summary>
        /// Adds artists, then tracks, then tags, stopping as soon as ten entries are present. For
        /// example, 4 artists and 8 tracks give 4 artists and 6 tracks, and no tags. If Query
        /// became empty in the meantime, nothing is added.
        /// </summary>
        private void SetupResults(IEnumerable<Suggestion> artists, IEnumerable<Suggestion> tracks, IEnumerable<Suggestion> tags)
        {
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() =>
            {
                if (string.IsNullOrEmpty(Query))
                {
                    return;
                }

                foreach (Suggestion artist in artists)
                {
                    Suggestions.Add(artist);
                    if (Suggestions.Count == MaxSuggestionsCount)
                    {
                        return;
                    }
                }

                foreach (Suggestion track in tracks)
                {
                    Suggestions.Add(track);
                    if (Suggestions.Count == MaxSuggestionsCount)
                    {
                        return;
                    }
                }

                foreach (Suggestion tag in tags)
                {
                    Suggestions.Add(tag);
                    if (Suggestions.Count == MaxSuggestionsCount)
                    {
                        return;
                    }
                }
            });
        }

        private void ResetEventsState()
        {
            _suggestorCompleted.Reset();
            _suggestorCancelled.Reset();
            _suggestorErrorOccurred.Reset();
        }

        /// <summary>
        /// Uses the Levenstein similarity from SimMetrics, which is 1 minus the edit distance
        /// divided by the longer length. For example, "Beatles" and "Beatle" differ by one edit
        /// over 7 characters, giving about 0.857, which counts as similar.
        /// </summary>
        private bool CheckIsTrackSuggestionsSimilar(Suggestion first, Suggestion second)
        {
            return _levensteinMetric.GetSimilarity(first.Artist, second.Artist) > SimilarityTreshold &&
                   _levensteinMetric.GetSimilarity(first.Track, second.Track) > SimilarityTreshold;
        }

        private void OnSuggestorCompleted(object sender, EventArgs eventArgs)
        {
            _suggestorCompleted.Set();
        }

        private void OnSuggestorCancelled(object sender, EventArgs eventArgs)
        {
            _suggestorCancelled.Set();
        }

        private void OnSuggestorErrorOccurred(object sender, PluginCommons.ErrorOccurredEventArgs errorOccurredEventArgs)
        {
            // The exception is stored before the event is set, so the waiting thread finds it when
            // WaitForSuggestorCompleted rethrows it.
            _suggestorException = errorOccurredEventArgs.Exception;
            _suggestorErrorOccurred.Set();
        }
    }
}
