/*
 * Tests the download history store against a real XML file in a temporary folder made for each
 * test. One store records downloads while bound to the file, and a second store bound to the same
 * path must read back exactly what the first wrote. The reloaded store then feeds a word search
 * and a listing grouped by album. The second test checks that removals reach the file, and that
 * the file still binds after the only remaining download's audio file is deleted from disk.
 */
using System;
using System.IO;
using System.Linq;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Search.Requests;
using Xunit;
using NativeTrack = VALMEBEX.Player.InfoSearch.Models.Track;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// The shared "services" collection makes xUnit run these tests one after another with the
    /// other classes in that collection, never in parallel with them.
    /// </summary>
    [Collection("services")]
    public class HistoryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder
        /// and never sees another test's history or audio files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public HistoryTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            // The recursive delete removes the history file, every audio file the test wrote, and
            // the app subfolder.
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Writes a file of size zero-valued bytes, so the history records a real path and length;
        /// the 300 and 500 given here come back as the stored Size.
        /// </summary>
        private string File(string name, int size)
        {
            var path = Path.Combine(_directory, name);
            System.IO.File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void HistoryKeepsDownloadsInItsFileAndFindsThemByWords()
        {
            // The test never creates the app subfolder, so a successful reload also shows that
            // saving the history makes that folder.
            var historyFile = Path.Combine(_directory, "app", "DownloadsHistory.xml");
            var velvetRain = new NativeTrack { ArtistName = "Mara Vell", AlbumName = "Blue Hours", AlbumYear = 2019, TrackName = "Velvet Rain", Duration = TimeSpan.FromSeconds(217) };
            // A track found by its video has neither artist nor album.
            var concert = new NativeTrack { ArtistName = "", AlbumName = "", TrackName = "Nova Lark - Live at Harbour Hall", Duration = TimeSpan.FromSeconds(3912) };
            var storage = new HistoryStorage();
            storage.BindToFile(historyFile);
            storage.Add(velvetRain, null, File("velvet.mp3", 300));
            storage.Add(concert, null, File("concert.mp3", 500));

            // A second instance knows only what the first wrote to disk, so the asserts that
            // follow check the file and not memory.
            var reloaded = new HistoryStorage();
            Assert.True(reloaded.BindToFile(historyFile));
            // Durations print as TimeSpan text: 217 s gives 00:03:37 and 3912 s gives 01:05:12.
            // The concert's empty artist and album and its unset year join as empty fields, which
            // gives the three leading bars.
            Assert.Equal(new[] { "Mara Vell|Blue Hours|2019|Velvet Rain|00:03:37", "|||Nova Lark - Live at Harbour Hall|01:05:12" },
                         reloaded.Tracks.Select(t => string.Join("|", t.ArtistName, t.AlbumName, t.AlbumYear, t.TrackName, t.Duration)));
            var local = reloaded.Find(concert);
            // The size is stored as a long, so the expected array holds 500L for the boxed values
            // to compare equal.
            Assert.Equal(new object[] { Path.Combine(_directory, "concert.mp3"), 500L, "HistoryStorageProvider" }, new[] { local.Path, local.Size, local.ProviderId });

            var controller = new InfoSearchController(new InfoSearcherFactoryHistory(reloaded));
            var found = new SearchResult();
            controller.Initialize(found);
            // "HARBOUR live" must find "Live at Harbour Hall", so matching ignores case and word
            // order.
            Logic.Run(controller, new GeneralSearchRequest { Query = "HARBOUR live" });
            Assert.Equal("Nova Lark - Live at Harbour Hall", found.Albums.Single().Tracks.Single().Name);

            var all = new SearchResult();
            new DirectHistorySearchController(reloaded).Initialize(all);
            // The concert's empty album is listed under the name Unknown Album, after Blue Hours.
            Assert.Equal(new[] { "Blue Hours", "Unknown Album" }, all.Albums.Select(a => a.Name));
        }

        [Fact]
        public void HistoryFileKeepsRemovalsAndSavesWhenNoDownloadIsLeftOnDisk()
        {
            var historyFile = Path.Combine(_directory, "DownloadsHistory.xml");
            var velvetRain = new NativeTrack { ArtistName = "Mara Vell", AlbumName = "Blue Hours", TrackName = "Velvet Rain" };
            var storage = new HistoryStorage();
            storage.BindToFile(historyFile);
            storage.Add(velvetRain, null, File("velvet.mp3", 300));
            // The removal right after the add has to reach the file, or the reload would still
            // list the track.
            storage.Remove(velvetRain);

            var reloaded = new HistoryStorage();
            Assert.True(reloaded.BindToFile(historyFile));
            Assert.Empty(reloaded.Tracks);

            // The user deletes the other download's file; it is left out of the file that follows.
            var concert = new NativeTrack { ArtistName = "Nova Lark", TrackName = "Live at Harbour Hall" };
            // The same path is used again; WriteAllBytes overwrites the earlier velvet.mp3.
            reloaded.Add(velvetRain, null, File("velvet.mp3", 300));
            reloaded.Add(concert, null, File("concert.mp3", 500));
            System.IO.File.Delete(Path.Combine(_directory, "concert.mp3"));
            // This removal leaves only an entry whose audio file is gone, and binding a fresh
            // store afterwards must still succeed.
            reloaded.Remove(velvetRain);
            Assert.True(new HistoryStorage().BindToFile(historyFile));
        }
    }
}
