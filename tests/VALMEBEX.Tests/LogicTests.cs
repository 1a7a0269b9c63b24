/*
 * Covers the logic assembly without its WPF windows: async tasks, info search and paging, album
 * grouping of results, playlist iterators, the range collection, suggestions, cover and artist
 * pictures, image loading, the content search queue and the track player. The static Logic class
 * sets up once what the program's start would: a background thread that owns a dispatcher and is
 * registered as the GUI thread, plus the image tools. Tests that need either call Logic.Start
 * first. Logic.Run carries a search request to completion, and Logic.WaitFor polls for outcomes
 * that arrive later. SearchQueueTests answers content lookups from lambdas on thread-pool threads
 * through FunctionContentSearcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VALMEBEX.Player.ContentSearch;
using VALMEBEX.Player.Logic;
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.DataStructures.Collections;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Playback;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Search.Apple;
using VALMEBEX.Player.Logic.Search.Requests;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Logic.Suggestions.LastFm;
using VALMEBEX.Player.Logic.Suggestions.Youtube;
using VALMEBEX.Player.Logic.Threading;
using VALMEBEX.Player.Logic.Threading.AsyncTasks;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.Playback;
using Xunit;
using NativeTrack = VALMEBEX.Player.InfoSearch.Models.Track;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// What the program's start sets up for the logic assembly (a GUI thread running a dispatcher,
    /// image tools), and waiting for the outcome of a search request.
    /// </summary>
    internal static class Logic
    {
        /// <summary>
        /// Set on the GUI thread before ready is signalled, so it is non-null once Start returns.
        /// </summary>
        public static Dispatcher Dispatcher;

        /// <summary>
        /// Lazy runs this setup once, thread-safely by default, so a test run has one GUI thread
        /// and one dispatcher no matter how many tests call Start.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // The dispatcher is taken on the new thread, which makes that thread the one
                // GuiThreadDispatcher hands work to.
                Dispatcher = Dispatcher.CurrentDispatcher;
                GuiThreadDispatcher.InitializeInGuiThread(new GuiThreadDispatcherImplementor());
                // Signalled before Run, because Run blocks for the thread's whole life and a
                // signal after it would never be sent.
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.Start();
            ready.Wait();
            ImageTools.InitializeImageTools(new ImageToolsImplementor());
            return true;
        });

        public static void Start()
        {
            // Reading Value triggers the one-time setup; later calls return at once.
            Assert.True(Started.Value);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms, up to 400 times or about 20 s, then checks once more so that a
            // timeout fails the test.
            for (var i = 0; i < 400 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public static T OnGuiThread<T>(Func<T> read)
        {
            var result = default(T);
            // result is read right after this call, so the code relies on read having run on the
            // GUI thread by the time the call returns.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => result = read());
            return result;
        }

        /// <summary>
        /// Queues the request and returns whether it completed with more results to come.
        /// </summary>
        public static bool Run(InfoSearchController controller, SearchRequest request)
        {
            bool? hasMore = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Handlers are attached before Enqueue, so a request that finishes at once is not
            // missed; either event releases the wait.
            request.Completed += (r, more) => { hasMore = more; done.Set(); };
            request.ErrorOccurred += (r, e) => { error = e; done.Set(); };
            controller.Enqueue(request);
            // Waits at most 30 s. An error also ends the wait and then fails the assert that
            // follows.
            Assert.True(done.Wait(30000));
            Assert.Null(error);
            // Returns Completed's second argument, whether more results can follow.
            return hasMore.Value;
        }

        /// <summary>
        /// Passes each request type to the given function, so a test can choose the searcher for
        /// every request.
        /// </summary>
        public class SearcherFactory : IInfoSearcherFactory
        {
            private readonly Func<Type, IInfoSearcher> _create;

            public SearcherFactory(Func<Type, IInfoSearcher> create)
            {
                _create = create;
            }

            public IInfoSearcher Create(Type searchRequestType)
            {
                return _create(searchRequestType);
            }
        }
    }

    [Collection("services")]
    public class LogicTests
    {
        /// <summary>
        /// A task whose work waits until it is let go and then waits on its token.
        /// </summary>
        private class HeldTask : BaseAsyncTask
        {
            /// <summary>
            /// DoWork sets this on entry, so the test knows the task is in the middle of its work
            /// before it disposes it.
            /// </summary>
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            protected override void DoWork(CancellationToken cancellationToken)
            {
                Started.Set();
                Release.Wait();
                // The wait uses a zero timeout, so it returns at once whether or not the token was
                // cancelled. What matters is that the token's WaitHandle is read after the task
                // has been disposed.
                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, 0);
            }
        }

        /// <summary>
        /// The task is disposed while DoWork is blocked. Once let go, it must still end with
        /// Completed and no error.
        /// </summary>
        [Fact]
        public void TaskDisposedWhileWorkingFinishesItsWork()
        {
            Logic.Start();
            var task = new HeldTask();
            var outcome = new ManualResetEventSlim();
            Exception error = null;
            task.Completed += (s, e) => outcome.Set();
            task.ErrorOccurred += (s, e) => { error = e.Exception; outcome.Set(); };
            task.Execute();
            Assert.True(task.Started.Wait(10000));

            // Disposing before releasing is what makes DoWork carry on after the dispose.
            task.Dispose();
            task.Release.Set();
            Assert.True(outcome.Wait(10000));
            Assert.Null(error);
        }

        [Fact]
        public void TextSearchGroupsTracksIntoAlbumsAndContinuesWithTheNextPage()
        {
            // Every request type gets a new searcher from this one function.
            var controller = new InfoSearchController(new Logic.SearcherFactory(t => new AppleTunesInfoSearcher("en", 4)));
            var result = new SearchResult();
            controller.Initialize(result);

            // true means the first page completed with more results to come.
            Assert.True(Logic.Run(controller, new GeneralSearchRequest { Query = "nova lark" }));
            var album = Assert.Single(result.Albums);
            // Tracks that share artist and album land in a single album, which carries their year.
            Assert.Equal(new object[] { "Glass Harbour", "Nova Lark", 2014 }, new object[] { album.Name, album.ArtistName, album.Year });
            Assert.Equal(new[] { "Paper Satellites", "Glass Harbour", "Slow Signal", "Tidewater" }, album.Tracks.Select(t => t.Name));
            Assert.Equal(TimeSpan.FromSeconds(214), album.Tracks[0].Duration);

            // Looking up an album's other tracks in between leaves the next page where it was.
            Logic.Run(controller, new AlbumSearchRequest { Artist = "Nova Lark", Album = "Glass Harbour", Tracks = album.Tracks.Select(t => t.NativeTrack).ToList() });
            // The continuation fetches the page after the first, even though an album request ran
            // in between.
            Assert.True(Logic.Run(controller, new ContinueSearchRequest()));
            Assert.Equal(new[] { "Glass Harbour", "Night Transit" }, result.Albums.Select(a => a.Name));
            // Neither the album lookup nor the next page added tracks to the first album, so it
            // still holds its four.
            Assert.Equal(4, album.Tracks.Count);
            Assert.Equal(new[] { "Last Train Home", "Neon Orchard", "Afterglow Radio" }, result.Albums[1].Tracks.Select(t => t.Name));
        }

        /// <summary>
        /// After GetNextTrack has returned false, a further call also returns false, instead of
        /// starting over or throwing.
        /// </summary>
        [Fact]
        public void TracksProviderAskedAgainAfterTheLastTrackHasNoMore()
        {
            var provider = new AppleTunesTracksProvider("en");
            provider.Initialize("nova lark", new[] { "US" });
            AppleTunesTrack track;
            var count = 0;
            while (provider.GetNextTrack(out track))
                count++;

            Assert.NotEqual(0, count);
            Assert.False(provider.GetNextTrack(out track));
        }

        /// <summary>
        /// Tracks with an album name and no artist are grouped by album name alone. A track's text
        /// is its artist, a spaced hyphen, then its name.
        /// </summary>
        [Fact]
        public void TracksWithAnAlbumButNoArtistShareOneAlbumAndShowTheirArtist()
        {
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { AlbumName = "Harbour Tapes", TrackName = "Side A" });
            result.AppendTrack(new NativeTrack { AlbumName = "Harbour Tapes", TrackName = "Side B" });
            var album = Assert.Single(result.Albums);
            Assert.Equal(new[] { "Side A", "Side B" }, album.Tracks.Select(t => t.Name));

            Assert.Equal("Nova Lark - Tidewater", new Track(new NativeTrack { ArtistName = "Nova Lark", TrackName = "Tidewater" }).ToString());
        }

        [Fact]
        public void PlaylistIteratorsKnowTheLastTrackAndKeepTheCurrentOneInRadioMode()
        {
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Tidewater" });
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Slow Signal" });
            var tracks = result.Albums[0].Tracks;
            var iterator = new SearchResultPlaylistIterator();
            iterator.Initialize(result);
            // The second of two tracks is the last one in the result.
            iterator.CurrentTrack = tracks[1];
            Assert.True(iterator.IsCurrentTrackLast);

            var playlist = new SimplePlaylist();
            playlist.ReloadTracks(tracks.ToList());
            // Switching to the shuffled iterator after the current track is set must keep that
            // same object as current.
            var radio = new PlaylistIteratorAggregator(new PlaylistIterator(playlist), new ShuffledPlaylistIterator(playlist), true);
            radio.CurrentTrack = tracks[1];
            radio.UseShuffledPlaylist = true;
            Assert.Same(tracks[1], radio.CurrentTrack);
        }

        [Fact]
        public void RangeAddedToAPlaylistIsAnnouncedAsAListViewTakesIt()
        {
            // WPF list views reject collection change events that carry several items, so AddRange
            // has to raise single-item or Reset events.
            var collection = new ObservableRangeCollection<string>();
            var changes = new List<NotifyCollectionChangedEventArgs>();
            var properties = new List<string>();
            collection.CollectionChanged += (s, e) => changes.Add(e);
            ((INotifyPropertyChanged)collection).PropertyChanged += (s, e) => properties.Add(e.PropertyName);

            collection.AddRange(new[] { "Tidewater", "Slow Signal" });
            // A null NewItems covers a Reset event.
            Assert.All(changes, c => Assert.True(c.NewItems == null || c.NewItems.Count == 1));
            // Count is announced through PropertyChanged, so bindings to it refresh after the
            // range is added.
            Assert.Contains("Count", properties);
        }

        /// <summary>
        /// The hyphen inside the queried artist name is part of the name; only the separator
        /// between artist and track may split a suggestion.
        /// </summary>
        [Fact]
        public void YoutubeSuggestionsSplitArtistAndTrackAtTheSeparatorOnly()
        {
            Logic.Start();
            var suggestor = new YoutubeSuggestor();
            var done = new ManualResetEventSlim();
            suggestor.Completed += (s, e) => done.Set();

            suggestor.UpdateSuggestions("jay-ohm");
            Assert.True(done.Wait(10000));
            // The suggestions are read through the GUI thread.
            Assert.Equal(new[] { "Jay-Ohm - Ohm's Law", "Jay-Ohm - Capacitor Blues", "Jay-Ohm - Short Circuit" },
                         Logic.OnGuiThread(() => suggestor.Suggestions.Select(s => s.Artist + " - " + s.Track).ToList()));
        }

        /// <summary>
        /// Fails at once with a WebException, so the error path of the combined suggestor runs.
        /// </summary>
        private class FailingSuggestor : BaseSuggestor
        {
            protected override void DoWork(CancellationToken cancellationToken)
            {
                throw new WebException("service down");
            }
        }

        [Fact]
        public void CombinedSuggestionsReportASuggestorsError()
        {
            Logic.Start();
            // Both inner suggestors fail, and the test expects the inner exception itself with its
            // message unchanged.
            var suggestor = new LastFmImprovedByYoutubeSuggestor(new FailingSuggestor(), new FailingSuggestor());
            Exception error = null;
            var failed = new ManualResetEventSlim();
            suggestor.ErrorOccurred += (s, e) => { error = e.Exception; failed.Set(); };

            suggestor.UpdateSuggestions("nova");
            Assert.True(failed.Wait(10000));
            Assert.Equal("service down", error.Message);
            suggestor.Dispose();
        }

        [Fact]
        public void FetchesAlbumCoversAndSavesTheLargeOne()
        {
            Logic.Start();
            // A 1×1 image serves as the unknown cover; albums with no cover found get this same
            // instance.
            var unknownCover = ImageTools.Instance.CreateImageFromNative(new Bitmap(1, 1));
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Tidewater" });
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Unreleased Demos", TrackName = "Sketch" });

            // Setting IsEnabled with SearchResult already assigned starts loading covers for every
            // album in it.
            var validator = new AlbumCoverValidationManager(unknownCover, LastFmApiKeyStorage.GetKey(), 3) { SearchResult = result, IsEnabled = true };
            // Waits until every album has a cover, whether found or the unknown one.
            Logic.WaitFor(() => result.Albums.All(a => a.Cover != null));
            var album = result.Albums[0];
            Assert.Equal("http://img.catalog.example/covers/64s/glass-harbour.jpg", album.CoverUrl);
            Assert.Equal("http://img.catalog.example/covers/300x300/glass-harbour.jpg", album.LargeCoverUrl);
            // The small cover comes from the 64s URL, and the loaded image is 64 pixels wide.
            Assert.Equal(64, album.Cover.Width);
            Assert.Same(unknownCover, result.Albums[1].Cover);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-cover.jpg");
            // Asked for 250×250, the downloader still saves the 300×300 large cover, as the width
            // check below expects.
            new AlbumLargeCoverDownloader(new ImageSize(250, 250)).DownloadAlbumCoverAsync(album, path);
            // Polls until the file exists and decodes; a missing or half-written file throws and
            // counts as not ready.
            Logic.WaitFor(() =>
            {
                try
                {
                    // using releases the file lock, so the Delete at the end can succeed.
                    using (var saved = new Bitmap(path))
                        return saved.Width == 300;
                }
                catch (Exception)
                {
                    return false;
                }
            });
            File.Delete(path);
        }

        [Fact]
        public void DownloadsArtistPicturesAndShowsTheDefaultForAMissingOne()
        {
            Logic.Start();
            var unknownCover = ImageTools.Instance.CreateImageFromNative(new Bitmap(1, 1));
            var artists = new ObservableCollection<Artist>
            {
                new Artist("Nova Lark") { CoverUrl = "http://img.catalog.example/artists/nova-lark.jpg" },
                new Artist("Nobody") { CoverUrl = "http://img.catalog.example/artists/nobody.jpg" }
            };

            // Artist pictures load the same way, and an artist whose picture cannot be loaded gets
            // the shared unknown image.
            var manager = new ArtistCoverValidationManager(unknownCover, 3) { Artists = artists, IsEnabled = true };
            Logic.WaitFor(() => artists.All(a => a.Cover != null));
            Assert.Equal(300, artists[0].Cover.Width);
            Assert.Same(unknownCover, artists[1].Cover);
        }

        [Fact]
        public void ImageFromAMissingOrNonImageFileIsRefused()
        {
            // GetTempFileName creates an empty file, which is then filled with text that is not an
            // image.
            var text = Path.GetTempFileName();
            File.WriteAllText(text, "not a picture");
            IImage image;
            // A non-image file and a path that does not exist both return false instead of
            // throwing.
            Assert.False(new ImageToolsImplementor().TryCreateImageFromFile(text, out image));
            Assert.False(new ImageToolsImplementor().TryCreateImageFromFile(text + ".missing.png", out image));
            File.Delete(text);
        }
    }

    /// <summary>
    /// With no Collection attribute, xUnit gives this class a collection of its own, and its tests
    /// never call Logic.Start.
    /// </summary>
    public class SearchQueueTests
    {
        /// <summary>
        /// A content searcher that answers from a function on a worker thread; a thrown exception
        /// is its error.
        /// </summary>
        private class FunctionContentSearcher : IContentSearcher
        {
            private readonly Func<ITrack, IContentInfo> _find;

            public FunctionContentSearcher(Func<ITrack, IContentInfo> find)
            {
                _find = find;
            }

            public void Start(ITrack track)
            {
                // Answers on a thread-pool thread, so Start returns before either event fires.
                Task.Run(() =>
                {
                    try
                    {
                        var found = _find(track);
                        // A null answer is reported as a completion with null results, not as an
                        // error.
                        Completed(this, track, found == null ? null : new[] { found });
                    }
                    catch (Exception exception)
                    {
                        // Exceptions from the function, including the throw expressions in the
                        // test lambdas, become ErrorOccured for that track.
                        ErrorOccured(this, exception, track);
                    }
                });
            }

            public void Stop()
            {
            }

            /// <summary>
            /// Reports false even while a lookup is running.
            /// </summary>
            public bool IsSearching { get { return false; } }

            public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
            public event EventHandler Cancelled;
            public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
        }

        /// <summary>
        /// With one worker, queued tracks are searched one at a time. A priority enqueue goes to
        /// the front, a removed track only reports that it was dequeued, and every other track ends
        /// with exactly one loaded or error event.
        /// </summary>
        [Fact]
        public void ContentLoadQueueSearchesEachTrackAndReportsWhatWasFound()
        {
            var found = new ContentInfo { ProviderId = "vk.com", Rank = 0.5 };
            // The second searcher always throws. A track still reports as loaded when the first
            // searcher answers, even with null, and fails only when every searcher throws.
            var controller = new ContentLoadController(new ContentSearcherDelegatedFactory(() => new ContentSearchAggregator(new IContentSearcher[]
            {
                new FunctionContentSearcher(t => t.TrackName == "Broken" ? throw new WebException("service down") : t.TrackName == "Tidewater" ? found : null),
                new FunctionContentSearcher(t => throw new WebException("service down"))
            })), 1);
            var events = new List<string>();
            // Three outcomes, because Later is removed before the queue starts and gives only a
            // dequeued event.
            var outcomes = new CountdownEvent(3);
            controller.ContentInfoLoaded += (t, infos) => { events.Add(t.TrackName + ": " + string.Join(",", infos.Select(i => i.ProviderId))); outcomes.Signal(); };
            controller.TrackLoadingErrorOccurred += (t, e) => { events.Add(t.TrackName + ": " + e.Message); outcomes.Signal(); };
            controller.TrackDequeued += t => events.Add(t.TrackName + " dequeued");
            var tracks = new[] { "Tidewater", "Quiet Rooms", "Later", "Broken" }.Select(n => new NativeTrack { ArtistName = "Nova Lark", TrackName = n }).ToArray();

            controller.Enqueue(tracks[0]);
            controller.Enqueue(tracks[1]);
            controller.Enqueue(tracks[2]);
            controller.Enqueue(tracks[3], true);
            // Passing true put Broken ahead of the three tracks queued before it.
            Assert.Equal(new[] { tracks[3], tracks[0], tracks[1], tracks[2] }, controller.TracksQueue);
            controller.Remove(tracks[2]);
            // The queue starts only once it is enabled, so the order and the removal above are
            // checked before any search runs.
            controller.IsEnabled = true;

            Assert.True(outcomes.Wait(10000));
            // Broken runs first and fails because both searchers throw. Quiet Rooms completes with
            // no infos, which leaves nothing after its colon.
            Assert.Equal(new[] { "Later dequeued", "Broken: service down", "Tidewater: vk.com", "Quiet Rooms: " }, events);
        }

        [Fact]
        public void PlayerSkipsTracksWithoutSourcesOnceEachAndAnnouncesNoSources()
        {
            var searched = new List<string>();
            // Enabled from the start, so the player's requests are searched at once; searched is
            // locked because lookups run on thread-pool threads.
            var loader = new ContentLoadController(new ContentSearcherDelegatedFactory(() => new ContentSearchAggregator(new IContentSearcher[]
            {
                new FunctionContentSearcher(t => { lock (searched) searched.Add(t.TrackName); return null; })
            })), 1) { IsEnabled = true };
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Tidewater" });
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Slow Signal" });
            var iterator = new SearchResultPlaylistIterator();
            iterator.Initialize(result);

            using (var contentPlayer = new SleeperPlayer())
            {
                var player = new TrackPlayer(contentPlayer, loader) { PlaylistIterator = iterator };
                var found = 0;
                // Two track failures plus the end-of-playback error make three.
                var errors = new CountdownEvent(3);
                player.ContentInfoFound += (s, infos) => found++;
                player.ErrorOccured += (s, e) => errors.Signal();
                player.Play();

                // The last track has no next one: its failure ends playback with a last error.
                Assert.True(errors.Wait(10000));
                // The extra half second lets a repeated search of either track show up in
                // searched, which must still hold each name once.
                Thread.Sleep(500);
                Assert.Equal(new[] { "Tidewater", "Slow Signal" }, searched);
                Assert.Equal(0, found);
                // The player is disposed before the content player's using block ends.
                player.Dispose();
            }
        }
    }
}
