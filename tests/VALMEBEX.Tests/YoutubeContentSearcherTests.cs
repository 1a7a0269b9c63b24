/*
 * Exercises the content side of the program against the services of the "services" collection.
 * This covers YouTube and Last.fm content searches, the info search for video links, an MP3
 * download recorded in the history, and the fingerprint pieces that choose among candidate videos.
 * SearchContext builds a searcher's context with the playback decipher. Search turns a searcher's
 * Completed and ErrorOccured events into a blocking call that returns the infos or rethrows the
 * error. Each test instance owns a temporary directory named by a new GUID, which Dispose deletes
 * with everything written into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MyDownloader.Core;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Search.Requests;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;
using VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher;
using Xunit;
using NativeTrack = VALMEBEX.Player.InfoSearch.Models.Track;

namespace VALMEBEX.Tests
{
    [Collection("services")]
    public class YoutubeContentSearcherTests : IDisposable
    {
        /// <summary>
        /// The prefix every resolved playback URL is expected to start with.
        /// </summary>
        private const string MediaUrl = "https://rr1---sn-vgqsknlz.googlevideo.com/videoplayback?";

        /// <summary>
        /// The test tracks. Their durations are what candidate videos are measured against.
        /// </summary>
        private static readonly NativeTrack GlassHarbour = new NativeTrack { ArtistName = "Nova Lark", AlbumName = "Glass Harbour", TrackName = "Glass Harbour", Duration = TimeSpan.FromSeconds(251) };
        private static readonly NativeTrack QuietRooms = new NativeTrack { ArtistName = "Mara Vell", AlbumName = "Blue Hours", TrackName = "Quiet Rooms", Duration = TimeSpan.FromSeconds(301) };

        /// <summary>
        /// xUnit makes one instance per test, so no two tests share this directory.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            // Only tests that write files create it, hence the check.
            if (Directory.Exists(_directory))
                Directory.Delete(_directory, true);
        }

        /// <summary>
        /// As the download context makes a searcher's context: the playback context's decipher.
        /// </summary>
        private static YoutubeContentSearchContext SearchContext()
        {
            return YoutubeContentSearchContext.CreateDefault(new AudioOnlyModeChangeNullNotifier(), new UltimateDecipher());
        }

        /// <summary>
        /// Runs a content search to its end: what it completed with, or its error thrown.
        /// </summary>
        private static IEnumerable<IContentInfo> Search(IContentSearcher searcher, ITrack track)
        {
            // Both handlers are attached before Start, so an event raised early is not missed.
            // Whichever event fires first sets the reset event.
            IEnumerable<IContentInfo> found = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            searcher.Completed += (s, t, infos) => { found = infos; done.Set(); };
            searcher.ErrorOccured += (s, e, t) => { error = e; done.Set(); };
            searcher.Start(track);
            // Fails after a minute instead of hanging the run.
            Assert.True(done.Wait(60000));
            // The error is rethrown on the test thread, where Assert.ThrowsAny can see it.
            if (error != null)
                throw error;
            // May be null, as the Last.fm tests show.
            return found;
        }

        [Fact]
        public void FindsTheVideoThatBestMatchesATrackAndNoneForATrackWithoutOne()
        {
            // As the sharing client makes it: no decipher, the iTunes entry searched too.
            var info = (YoutubeContentInfo)Search(new YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault(new AudioOnlyModeChangeNullNotifier())), GlassHarbour).Single();

            // The results page lists the full concert first; its length rules it out.
            Assert.Equal(new[] { "/watch?v=gH8b-oUr2Kz", "/watch?v=nLkLiv3Hall" }, info.YoutubeEntries.Select(e => e.Url));
            // The chosen video runs 249 s against the track's 251 s. It can be bought and is not
            // ruled out by its length.
            Assert.Equal(new object[] { TimeSpan.FromSeconds(249), true, false }, new object[] { info.YoutubeEntries[0].Duration, info.YoutubeEntries[0].CanBuyContent, info.YoutubeEntries[0].NotSuitableByDuration });
            Assert.True(info.YoutubeEntries[1].NotSuitableByDuration);
            Assert.StartsWith(MediaUrl, info.PlaybackUrl);
            // The info reports the track's own duration. Its standard entry is the catalog
            // preview, searched because this searcher keeps that search enabled.
            Assert.Equal(new object[] { "youtube.com", TimeSpan.FromSeconds(251), "http://media.catalog.example/previews/nova-lark-glass-harbour.m4a" },
                         new object[] { info.ProviderId, info.Duration, info.StandardEntry.Url });

            // As the download context makes it: the YouTube and Last.fm searchers together.
            var aggregator = new ContentSearchAggregator(new IContentSearcher[] { new YoutubeContentSearcher(SearchContext()) { IsStandardEntrySearchingEnabled = false }, new LastFmContentSearcher(SearchContext()) });
            // Neither searcher finds this track, and the aggregate completes with an empty list
            // instead of an error.
            Assert.Empty(Search(aggregator, QuietRooms));
            // Alone the YouTube searcher reports it, after its fallback to the API feed found nothing either.
            Assert.Contains("no results found", Assert.ThrowsAny<Exception>(() => Search(new YoutubeContentSearcher(SearchContext()), QuietRooms)).Message);
        }

        [Fact]
        public void StopRightAfterStartCancelsTheSearchAndTheNextOneRuns()
        {
            // The standard entry search is off here, so only the video search runs.
            var searcher = new YoutubeContentSearcher(SearchContext()) { IsStandardEntrySearchingEnabled = false };
            var cancelled = new ManualResetEventSlim();
            var completed = false;
            searcher.Cancelled += (s, e) => cancelled.Set();
            searcher.Completed += (s, t, infos) => completed = true;
            // Stop right after Start has to end in Cancelled, never Completed.
            searcher.Start(GlassHarbour);
            searcher.Stop();

            Assert.True(cancelled.Wait(60000));
            Assert.False(completed);
            // The same searcher then runs a full search to one result, so the cancel does not
            // block a new start.
            Assert.Single(Search(searcher, GlassHarbour));
        }

        [Fact]
        public void LastFmTrackWithAVideoBecomesYoutubeContent()
        {
            // The video id extractor as the search context makes it.
            var extractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), new List<string>
            {
                @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
                @"""videoRenderer"".+?""videoId"":""(.+?)"""
            });
            // The Last.fm searcher handles only Last.fm tracks that carry an extractor.
            var searcher = new LastFmContentSearcher(SearchContext());

            var info = (YoutubeContentInfo)Search(searcher, new LastFmTrack(extractor) { ArtistName = "Nova Lark", TrackName = "Paper Satellites" }).Single();
            // The video found for the Last.fm track becomes YouTube content ranked 0.99, with that
            // single video as its entry.
            Assert.Equal(new object[] { "youtube.com", 0.99, "/watch?v=nL4rkPpr01A" }, new object[] { info.ProviderId, info.Rank, info.YoutubeEntries.Single().Url });
            Assert.StartsWith(MediaUrl, info.PlaybackUrl);

            // Null, not empty: once for a Last.fm track without a video, and once for a track that
            // is not a Last.fm track.
            Assert.Null(Search(searcher, new LastFmTrack(extractor) { ArtistName = "Mara Vell", TrackName = "Quiet Rooms" }));
            Assert.Null(Search(searcher, GlassHarbour));
        }

        [Fact]
        public void TrackInfoOfAYoutubeVideoComesFromItsPageAndLastFm()
        {
            // Starts the logic layer's services, which the controller runs on.
            Logic.Start();
            var tracks = new[] { "https://www.youtube.com/watch?v=gH8b-oUr2Kz", "youtu.be/c4tP1an0x7Z" }.Select(url =>
            {
                // Whatever request arrives, the factory gives the video-link searcher with its
                // Last.fm lookup.
                var controller = new InfoSearchController(new Logic.SearcherFactory(t => new YoutubeUrlInfoSearcher(new YoutubeUrlTrackInfoLastFmProvider())));
                var result = new SearchResult();
                // The controller fills this result.
                controller.Initialize(result);
                // The query is empty. The video id is recognised from the full link and from the
                // short youtu.be form alike.
                Logic.Run(controller, new YoutubeUrlSearchRequest { Query = string.Empty, VideoId = YoutubeVideoPageUrlRecognizer.Recognize(url) });
                return (YoutubeUrlTrack)result.Albums.Single().Tracks.Single().NativeTrack;
            }).ToList();

            // The first video resolves to an artist and a title. The second keeps an empty artist
            // and the whole page title. Both durations come out to the second.
            Assert.Equal(new[] { "gH8b-oUr2Kz|Nova Lark|Glass Harbour|00:04:09", "c4tP1an0x7Z||Cat plays the piano for ten minutes|00:10:11" },
                         tracks.Select(t => string.Join("|", t.VideoId, t.ArtistName, t.TrackName, t.Duration)));
        }

        [Fact]
        public void DownloadsATrackAsMp3AndRecordsIt()
        {
            var storage = new HistoryStorage();
            // The history file lives in the test's temporary directory.
            storage.BindToFile(Path.Combine(_directory, "DownloadsHistory.xml"));
            // As the download context builds them.
            var manager = new DownloadManager(new DownloaderFactory(new Dictionary<string, Func<Download, IContentDownloader>>
            {
                { "vk.com", d => new Downloader(d) },
                { "youtube.com", d => new YoutubeContentDownloader(d, YoutubeContentDownloadContext.Create(new UltimateDecipher(), typeof(LocalMp4VideoAudioExtractor), typeof(FirstTrackSelector), false, 5)) }
            }));
            // Kept for its effect alone: the storage gains a record once a download finishes,
            // which the wait below relies on.
            new HistoryController(storage, manager);
            var info = Search(new YoutubeContentSearcher(SearchContext()) { IsStandardEntrySearchingEnabled = false }, GlassHarbour).Single();
            var target = Path.Combine(_directory, "Nova Lark", "Glass Harbour.mp3");

            var download = new Download { Track = GlassHarbour, Info = info, TargetPath = target };
            var progress = new List<double>();
            // The list is locked because the event handler adds to it while the test thread reads
            // it.
            manager.DownloadAdded += d => d.Downloader.PropertyChanged += (s, e) => { if (e.PropertyName == "Progress") lock (progress) progress.Add(d.Downloader.Progress); };
            manager.Add(download);
            // The history record marks the end of the first download.
            Logic.WaitFor(() => storage.Find(GlassHarbour) != null);

            var downloader = (YoutubeContentDownloader)download.Downloader;
            // The download is complete at 100, recorded at its target path, and the first video
            // was taken as is.
            Assert.Equal(new object[] { ContentDownloaderState.Complete, 100.0, target, ContentSelectorInfo.YoutubeFirstRecord },
                         new object[] { downloader.State, downloader.Progress, storage.Find(GlassHarbour).Path, downloader.YoutubeVideoEntry.ContentSelectorInfo });
            // Sorted and unsorted are equal, so progress never went back.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal("mp3", AudioExtractorTests.Probe(target, "-show_entries format=format_name"));
            // The file's duration lies within half a second of the video's 249 s.
            Assert.InRange(double.Parse(AudioExtractorTests.Probe(target, "-show_entries format=duration"), CultureInfo.InvariantCulture), 248.5, 249.5);

            // Pause holds it, Start goes on as the download view resumes, Stop cancels it.
            var second = new Download { Track = QuietRooms, Info = info, TargetPath = Path.Combine(_directory, "second.mp3") };
            // Reuses the first info, so only the track and the target path differ.
            manager.Add(second);
            Logic.WaitFor(() => second.Downloader.State == ContentDownloaderState.Loading);
            second.Downloader.Pause();
            Assert.Equal(ContentDownloaderState.Paused, second.Downloader.State);
            // Two reads 300 ms apart: while paused, the progress stays put.
            Thread.Sleep(300);
            var held = second.Downloader.Progress;
            Thread.Sleep(300);
            Assert.Equal(held, second.Downloader.Progress);
            second.Downloader.Start();
            Assert.Equal(ContentDownloaderState.Loading, second.Downloader.State);
            second.Downloader.Pause();
            // Paused again, then stopped. Stop from paused still has to reach Cancelled.
            second.Downloader.Stop();
            Logic.WaitFor(() => second.Downloader.State == ContentDownloaderState.Cancelled);
            // A cancelled download leaves no history record.
            Assert.Null(storage.Find(QuietRooms));
        }

        /// <summary>
        /// Compares numbers as fingerprints: their distance.
        /// </summary>
        private class DistanceComparer : IFingerprintsComparer
        {
            public float Compare(object firstFingerprint, object secondFingerprint)
            {
                // Both fingerprints are expected to be floats, and the distance is their absolute
                // difference.
                return Math.Abs((float)firstFingerprint - (float)secondFingerprint);
            }
        }

        [Fact]
        public void AccumulatorKeepsTheEntryThatCompletedThreeAlike()
        {
            // 1f is the limit on the distance between two fingerprints counted as alike. For
            // example, 1 and 2.1 lie 1.1 apart and are not alike.
            var accumulator = new FingerprintsAccumulator(new DistanceComparer(), 1f);
            var fingerprints = new[] { 1f, 2.1f, 2.5f, 1.8f, 1.5f };
            var entries = fingerprints.Select(f => new YoutubeVideoEntry()).ToArray();

            // 1.8 is near 1 and completes 2.1 and 2.5; then 1.5 is near 1 and 1.8.
            var chosen = entries.Select((e, i) => accumulator.CheckAndAccumulate(e, fingerprints[i])).ToList();
            // Nothing returns until three fingerprints are alike. At 1.8 the group is 2.1, 2.5 and
            // 1.8, pairwise 0.4, 0.3 and 0.7 apart, and 2.1's entry is returned. At 1.5 the group
            // is 1, 1.8 and 1.5, and 1's entry is returned. Each time it is the earliest of the
            // three.
            Assert.Equal(new IEntry[] { null, null, null, entries[1], entries[0] }, chosen);
        }

        [Fact]
        public void FingerprintSelectorPicksTheVideoThatSoundsLikeThePreview()
        {
            var searchContext = SearchContext();
            var paperSatellites = new NativeTrack { ArtistName = "Nova Lark", TrackName = "Paper Satellites", Duration = TimeSpan.FromSeconds(214) };
            // The catalog preview of the track is the reference the candidates are compared with.
            var standard = searchContext.StandardEntryProvider.GetEntry(paperSatellites);
            var entries = new[] { "gH8b-oUr2Kz", "sLw_S1gn4lQ", "nL4rkPpr01A" }
                .Select(id => searchContext.YoutubeDirectVideoIdEntriesProvider.GetEntries(new YoutubeUrlTrack { VideoId = id }, 0, 0).Single()).ToArray();
            // The download context as the program builds it, with the fingerprint selector over WAV copies.
            var selector = YoutubeContentDownloadContext.Create(new UltimateDecipher(), typeof(LocalMp4VideoAudioExtractor), null, true, 5).Selector;

            // The selector compares the candidates with the preview.
            var chosen = selector.Select(standard, entries);
            // The third video matches the preview. Its local copy measures 216 s against the
            // track's 214 s.
            Assert.Same(entries[2], chosen);
            Assert.Equal(ContentSelectorInfo.YoutubetWithStandard, chosen.ContentSelectorInfo);
            Assert.Equal(216, chosen.LocalEntry.TrackLength);

            // Without the preview no two candidates sound alike: the first is kept, unconfirmed.
            chosen = selector.Select(null, entries);
            Assert.Same(entries[0], chosen);
            // Without a preview the result carries Youtube3x3Failed rather than
            // YoutubetWithStandard.
            Assert.Equal(ContentSelectorInfo.Youtube3x3Failed, chosen.ContentSelectorInfo);
        }
    }
}
