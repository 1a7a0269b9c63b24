/*
 * Drives downloads through the view models that UiStart brings up: a search yields a row or an
 * album, its commands start, pause, resume, stop, retry or cancel the download, and the test waits
 * on the row's flags and then checks the files written. Each instance points the user settings at
 * a GUID-named temporary folder that is used without asking, and Dispose deletes that folder.
 * State is set through ViewModelTests.Do and read mostly through UiStart.OnUi, while
 * UiStart.WaitFor polls the flags until a condition holds.
 */
using System;
using System.IO;
using System.Linq;
using VALMEBEX.Player.UI.ViewModels;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// Downloads from the search result's rows and albums, each test into a folder of its own. No
    /// licence: every start takes one of the three free downloads, so each test first gives back
    /// what earlier downloads hold, as the licensing tests do.
    /// </summary>
    [Collection("services")]
    public class DownloadTests : IDisposable
    {
        private readonly SearchViewModel _search;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and no two
        /// tests share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DownloadTests()
        {
            // The next lines read UiStart.Main and UiStart.Context, so the start must be complete
            // when this call returns.
            UiStart.Start();
            _search = UiStart.Main.WebSearchViewModel;
            var settings = UiStart.Context.GlobalContext.UserSettings;
            // Together these settings make every download land in _folder, where the tests look
            // for the files.
            settings.IsSaveToFolderAutomatically = true;
            settings.SaveToFolder = _folder;
            var limiter = UiStart.Context.PaidFeaturesContext.TracksDownloadLimiter;
            UiStart.OnUi(() =>
            {
                // Releases one held download per pass until the limiter has no wait left; the
                // lambda returns true only so that OnUi, which hands back the lambda's result, has
                // a value to return.
                while (limiter.TimeToWait > TimeSpan.Zero)
                    limiter.ReleaseTrack();
                return true;
            });
        }

        public void Dispose()
        {
            // The folder may never have been created, hence the check; the delete is recursive so
            // that album subfolders and their files go too.
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Searches for the query and returns the one row, across all albums of the result, whose
        /// track name equals it exactly; Single throws when there is none or more than one, which
        /// fails the test.
        /// </summary>
        private TrackViewModel Row(string query)
        {
            ViewModelTests.Search(_search, query);
            return UiStart.OnUi(() => _search.SearchResultViewModel.Albums.SelectMany(a => a.Tracks).Single(t => t.Track.Name == query));
        }

        [Fact]
        public void DownloadsATrackAsTaggedMp3AndListsItInTheHistory()
        {
            var row = Row("Ignition").TrackDownloadViewModel;
            ViewModelTests.Do(() => row.StartDownload.Execute(null));
            // Waiting for progress above zero before waiting for the finish checks that progress
            // is reported during the download, not only at its end.
            UiStart.WaitFor(() => row.IsDownloading && row.Progress > 0, "progress");
            UiStart.WaitFor(() => row.IsFinished, "the finished download");

            // Opening the folder waits for the finish, tags included, to be done (no explorer.exe
            // here, so nothing opens).
            ViewModelTests.Do(() => row.OpenFolder.Execute(null));
            var path = Path.Combine(_folder, "The Quiet Engines - Ignition.mp3");
            // The expected name joins the performer and title checked below with " - ": "The Quiet
            // Engines" and "Ignition" give "The Quiet Engines - Ignition.mp3".
            Assert.Equal(path, UiStart.OnUi(() => row.DownloadingFilePath));
            using (var file = TagLib.File.Create(path))
            {
                // Object arrays let one assertion compare performer, title, album, year (a uint,
                // hence 2011u) and the MIME type TagLib reports for the file.
                Assert.Equal(new object[] { "The Quiet Engines", "Ignition", "Low Gears", 2011u, "taglib/mp3" },
                             new object[] { file.Tag.FirstPerformer, file.Tag.Title, file.Tag.Album, file.Tag.Year, file.MimeType });
            }

            // The history tab: all downloads, then a search in them.
            var history = UiStart.Main.HistorySearchViewModel;
            // Tab 1 is the history tab, and the test selects tab 0 again at the end so that later
            // tests find the search tab selected.
            ViewModelTests.Do(() => UiStart.Main.SelectedTabIndex = 1);
            // An empty query lists every download, including those of earlier tests, hence
            // Contains; the lowercase "ignition" must then narrow the list to exactly this entry.
            ViewModelTests.Search(history, "");
            Assert.Contains(ViewModelTests.Albums(history), a => a.StartsWith("The Quiet Engines - Low Gears:") && a.Contains("Ignition"));
            ViewModelTests.Search(history, "ignition");
            Assert.Equal(new[] { "The Quiet Engines - Low Gears: Ignition" }, ViewModelTests.Albums(history));
            ViewModelTests.Do(() => UiStart.Main.SelectedTabIndex = 0);
        }

        [Fact]
        public void PausesResumesStopsAndRetriesARowsDownload()
        {
            var row = Row("Rust and Chrome").TrackDownloadViewModel;
            ViewModelTests.Do(() => row.StartDownload.Execute(null));
            UiStart.WaitFor(() => row.IsDownloading, "the download");
            ViewModelTests.Do(() => row.PauseDownload.Execute(null));
            UiStart.WaitFor(() => row.IsPaused && !row.IsDownloading, "the pause");
            ViewModelTests.Do(() => row.ResumeDownload.Execute(null));
            UiStart.WaitFor(() => row.IsDownloading && !row.IsPaused, "the resumed download");
            ViewModelTests.Do(() => row.StopDownload.Execute(null));
            // Stop is checked at once, without a wait, so all four flags must already be cleared
            // when the command returns through Do.
            Assert.Equal(new[] { false, false, false, false }, UiStart.OnUi(() => new[] { row.IsDownloading, row.IsPaused, row.IsFinished, row.IsFinishedWithError }));

            // A download that fails (a folder stands where its file goes) is retried to the end.
            var target = Path.Combine(_folder, "The Quiet Engines - Highway Hymn.mp3");
            Directory.CreateDirectory(target);
            row = Row("Highway Hymn").TrackDownloadViewModel;
            ViewModelTests.Do(() => row.StartDownload.Execute(null));
            UiStart.WaitFor(() => row.IsFinishedWithError, "the failed download");
            // Removing the folder before the retry is what lets the retried download write its
            // file at that same path.
            Directory.Delete(target);
            ViewModelTests.Do(() => row.RetryDownload.Execute(null));
            UiStart.WaitFor(() => row.IsFinished && !row.IsFinishedWithError, "the retried download");
            Assert.True(File.Exists(target));
        }

        [Fact]
        public void DownloadsPanelPausesResumesAndCancelsAll()
        {
            var panel = UiStart.Main.DownloadsViewModel;
            var row = Row("Engines at Rest").TrackDownloadViewModel;
            ViewModelTests.Do(() => row.StartDownload.Execute(null));
            UiStart.WaitFor(() => row.IsDownloading && panel.IsWorking && panel.IsEnabled, "the panel at work");

            // The same command pauses everything, then resumes it.
            ViewModelTests.Do(() => panel.PauseDownloadsCommand.Execute(null));
            UiStart.WaitFor(() => row.IsPaused && panel.IsPaused && panel.IsEnabled, "all paused");
            ViewModelTests.Do(() => panel.PauseDownloadsCommand.Execute(null));
            UiStart.WaitFor(() => row.IsDownloading && !panel.IsPaused, "all resumed");

            ViewModelTests.Do(() => panel.CancelDownloadsCommand.Execute(null));
            UiStart.WaitFor(() => !row.IsDownloading && !row.IsPaused && !panel.IsWorking, "all cancelled");
            // A cancelled download must not count as finished.
            Assert.False(UiStart.OnUi(() => row.IsFinished));
        }

        [Fact]
        public void DownloadsAnAlbumWithItsCoverAfterMoreTracks()
        {
            // A track's search shows the album with that track only; more tracks brings the rest.
            Row("Last Train Home");
            var album = UiStart.OnUi(() => _search.SearchResultViewModel.Albums.Single());
            ViewModelTests.Do(() => album.MoreTracksCommand.Execute(null));
            UiStart.WaitFor(() => album.IsTracksInfoDownloaded, "more tracks");
            // The searched track stays first, and the fetched tracks follow it in this order.
            Assert.Equal(new[] { "Last Train Home", "Neon Orchard", "Afterglow Radio" }, UiStart.OnUi(() => album.Tracks.Select(t => t.Track.Name).ToArray()));

            ViewModelTests.Do(() => album.DownloadCommand.Execute(null));
            UiStart.WaitFor(() => album.IsDownloading, "the album's download");
            UiStart.WaitFor(() => album.IsDownloaded, "the downloaded album");
            var albumFolder = Path.Combine(_folder, "Nova Lark - Night Transit");
            // The cover is waited for apart from IsDownloaded, so the test allows it to be written
            // after the tracks.
            UiStart.WaitFor(() => File.Exists(Path.Combine(albumFolder, "cover.jpg")), "the cover");
            // An ordinal sort fixes the order: the "Nova Lark - ..." names come before "cover.jpg"
            // because uppercase N (0x4E) sorts before lowercase c (0x63).
            Assert.Equal(new[] { "Nova Lark - Afterglow Radio.mp3", "Nova Lark - Last Train Home.mp3", "Nova Lark - Neon Orchard.mp3", "cover.jpg" },
                         Directory.GetFiles(albumFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Three tracks downloaded of three, at progress 100, mark the album as complete.
            Assert.Equal(new object[] { 3, 3, 100 }, UiStart.OnUi(() => new object[] { album.DownloadedCount, album.DownloadsCount, album.DownloadProgress }));
        }
    }
}
