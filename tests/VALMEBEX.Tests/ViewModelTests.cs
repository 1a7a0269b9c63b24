/*
 * Drives the started program's view models the way the main window does, then checks what they
 * show. Most tests work through the web tab's search view model, which the constructor takes from
 * UiStart. View-model state is read and changed through UiStart.OnUi. UiStart.WaitFor polls until
 * asynchronous work has settled, such as searches, suggestions, page loads and image loads.
 * Search, back, forward, artist and tag commands are each preceded by a 1.1-second sleep so the
 * search throttle never drops one. The xUnit collection attribute keeps these tests from running
 * in parallel with the other tests of the "services" collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Search.GenreInfo;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.ViewModels;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// The main window's jobs through the view models of the started program (see UiStart).
    /// </summary>
    [Collection("services")]
    public class ViewModelTests
    {
        /// <summary>
        /// The main view model's web search, which most tests type into and read results from.
        /// </summary>
        private readonly SearchViewModel _search;

        public ViewModelTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test. It has to
            // come before UiStart.Main is read on the next line.
            UiStart.Start();
            _search = UiStart.Main.WebSearchViewModel;
        }

        /// <summary>
        /// Types the text and runs the search command past the search's one-second throttle, then
        /// waits for the search to end.
        /// </summary>
        internal static void Search(SearchViewModel search, string text, string artist = null)
        {
            // Sleeping 1100 ms rather than 1000 leaves a margin over the one-second throttle.
            // Because of it, two Search calls in a row inside one test both reach the search.
            Thread.Sleep(1100);
            // Text and command are set in one UI-thread call, so the command runs on the text just
            // set. The artist argument becomes the command's parameter, and it is null for a plain
            // text search.
            Do(() =>
            {
                search.SearchText = text;
                search.SearchCommand.Execute(artist);
            });
            // Blocks the test thread until IsSearching reads false. The label names this wait.
            UiStart.WaitFor(() => !search.IsSearching, "search of " + text);
        }

        /// <summary>
        /// OnUi takes a function that returns a value. The constant true only fits that signature.
        /// Because OnUi hands back the result, the call waits until the action has run on the UI
        /// thread.
        /// </summary>
        internal static void Do(Action action)
        {
            UiStart.OnUi(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// "Artist - Album: track, track" per album of the search's result.
        /// </summary>
        internal static string[] Albums(SearchViewModel search)
        {
            // The album list is read on the UI thread, the thread that changes it. An album with
            // tracks A and B gives "Artist - Album: A, B", in the album's track order.
            return UiStart.OnUi(() => search.SearchResultViewModel.Albums
                .Select(a => a.ArtistName + " - " + a.AlbumName + ": " + string.Join(", ", a.Tracks.Select(t => t.Track.Name))).ToArray());
        }

        [Fact]
        public void SearchesByTextByYoutubeLinkAndAnArtistsTopTracks()
        {
            // A plain text search gives one album listing its four tracks.
            Search(_search, "glass harbour");
            Assert.Equal(new[] { "Nova Lark - Glass Harbour: Paper Satellites, Glass Harbour, Slow Signal, Tidewater" }, Albums(_search));
            var album = UiStart.OnUi(() => _search.SearchResultViewModel.Albums.Single());
            // The second track highlights the query's two words, lower-cased and split on the
            // space.
            Assert.Equal(new[] { "glass", "harbour" }, UiStart.OnUi(() => album.Tracks[1].WordsToHighlight.ToArray()));
            // Before the artist search, the album offers the link to its artist's top albums.
            Assert.True(UiStart.OnUi(() => album.SearchArtistTopAlbumsAvailable));

            // The album's artist link: that artist's top tracks, the artist kept with the query.
            Thread.Sleep(1100);
            Do(() => album.SearchArtistAlbumsCommand.Execute(null));
            // The wait also checks that SearchText has changed to the artist. Otherwise the
            // earlier, already finished search would end the wait at once.
            UiStart.WaitFor(() => _search.SearchText == "Nova Lark" && !_search.IsSearching, "top tracks");
            // The artist's top tracks come grouped into two albums, the searched album first.
            Assert.Equal(new[] { "Nova Lark - Glass Harbour: Paper Satellites, Glass Harbour, Slow Signal, Tidewater",
                                 "Nova Lark - Night Transit: Last Train Home, Neon Orchard, Afterglow Radio" }, Albums(_search));
            // Once the results are the artist's own, no album offers the artist link any more.
            Assert.False(UiStart.OnUi(() => _search.SearchResultViewModel.Albums.Any(a => a.SearchArtistTopAlbumsAvailable)));

            // A video link is searched as a video, and its track is shown under an unknown album.
            Search(_search, "https://www.youtube.com/watch?v=gH8b-oUr2Kz");
            Assert.Equal(new[] { "Nova Lark - Unknown Album: Glass Harbour" }, Albums(_search));
        }

        [Fact]
        public void WalksBackAndForwardClearsAndIgnoresAnEmptyQuery()
        {
            // Two searches make a history of two queries, with the second one on screen.
            Search(_search, "Glass Harbour");
            Search(_search, "Low Gears");
            Assert.Equal(new[] { "The Quiet Engines - Low Gears: Ignition, Rust and Chrome, Highway Hymn" }, Albums(_search));

            Thread.Sleep(1100);
            // Going back is throttled like a search, hence the sleep before it.
            Do(() => _search.PreviousSearchCommand.Execute(null));
            UiStart.WaitFor(() => !_search.IsSearching && _search.SearchResultViewModel.Albums.Any(), "back");
            // Back restores the earlier query text and enables forward.
            Assert.Equal(new object[] { "Glass Harbour", true }, UiStart.OnUi(() => new object[] { _search.SearchText, _search.HasNextSearch }));
            Assert.Equal("Nova Lark - Glass Harbour", Albums(_search).Single().Split(':')[0]);

            Thread.Sleep(1100);
            // Forward returns to the last query, and after it there is no next one.
            Do(() => _search.NextSearchCommand.Execute(null));
            UiStart.WaitFor(() => !_search.IsSearching && _search.SearchResultViewModel.Albums.Any(), "forward");
            Assert.Equal(new object[] { "Low Gears", false }, UiStart.OnUi(() => new object[] { _search.SearchText, _search.HasNextSearch }));

            // Clearing empties the text and the results but keeps the history, so back stays
            // available.
            Do(() => _search.ClearAllChunksCommand.Execute(null));
            Assert.Equal(new object[] { "", 0, true }, UiStart.OnUi(() => new object[] { _search.SearchText, _search.SearchResultViewModel.Albums.Count, _search.HasPreviousSearch }));

            // Blank text starts nothing and goes into no history: back is still the last query.
            Search(_search, "   ");
            // IsSearchRequestNotNull false shows that no request was made for the blank text.
            Assert.Equal(new object[] { "", 0, false }, UiStart.OnUi(() => new object[] { _search.SearchText, _search.SearchResultViewModel.Albums.Count, UiStart.Main.IsSearchRequestNotNull }));
            Thread.Sleep(1100);
            // Back after the ignored blank query still lands on the last real query.
            Do(() => _search.PreviousSearchCommand.Execute(null));
            UiStart.WaitFor(() => !_search.IsSearching && _search.SearchResultViewModel.Albums.Any(), "back after the blank query");
            Assert.Equal("Low Gears", UiStart.OnUi(() => _search.SearchText));
        }

        [Fact]
        public void ScrollingToTheEndLoadsTheNextPage()
        {
            // A page is twenty of the store's answers, the same track from several countries
            // included, so four albums come first.
            Search(_search, "a");
            // These four albums are the first page.
            Assert.Equal(4, Albums(_search).Length);
            // More pages remain after the first.
            Assert.True(UiStart.OnUi(() => _search.SearchResultViewModel.CanContinueSearch));

            // Setting IsNeedContinueSearching is what reaching the end of the list does. The wait
            // ends when CanContinueSearch drops, once the last page has loaded.
            Do(() => _search.SearchResultViewModel.IsNeedContinueSearching = true);
            UiStart.WaitFor(() => !_search.SearchResultViewModel.CanContinueSearch, "the last page");
            // The albums after the first four come from the later pages.
            Assert.Equal(new[] { "The Quiet Engines - Low Gears", "The Quiet Engines - Signal Fires" },
                         Albums(_search).Skip(4).Select(a => a.Split(':')[0]));
        }

        [Fact]
        public void SuggestsWhileTyping()
        {
            // Suggestions for partial text start with the artist alone, flagged by HasArtistOnly
            // and marked here with a trailing plus. After it come four "artist - title" entries.
            Do(() => _search.SuggestCommand.Execute("mara v"));
            UiStart.WaitFor(() => _search.SuggestionViewModels.Count == 5, "suggestions");
            Assert.Equal(new[] { "Mara Vell+", "Mara Vell - Blue Hours", "Mara Vell - Velvet Rain", "Mara Vell - Quiet Rooms", "Mara Vell - Midnight Tram" },
                         UiStart.OnUi(() => _search.SuggestionViewModels.Select(s => s.Text + (s.HasArtistOnly ? "+" : "")).ToArray()));

            // The history tab suggests nothing.
            var history = UiStart.Main.HistorySearchViewModel;
            Do(() => history.SuggestCommand.Execute("mara v"));
            // Read straight away with no wait, since this tab adds nothing.
            Assert.Empty(UiStart.OnUi(() => history.SuggestionViewModels.ToArray()));
        }

        [Fact]
        public void GenresShowTopArtistsWithPicturesAndLeadToSearches()
        {
            var genres = UiStart.Main.GenresViewModel;
            // The Genres list mixes genre view models with a tags view model, hence OfType.
            var electronic = UiStart.OnUi(() => genres.Genres.OfType<GenreViewModel>().Single(g => g.Name == "electronic"));
            // Selecting a genre starts loading its top artists. The wait ends once both artists
            // have arrived.
            Do(() => genres.CurrentGenre = electronic);
            UiStart.WaitFor(() => electronic.TopArtists.Count == 2, "top artists with pictures");
            Assert.Equal(new[] { "Jay-Ohm", "Nova Lark" }, UiStart.OnUi(() => electronic.TopArtists.Select(a => a.Name).OrderBy(n => n).ToArray()));
            // Each artist's cover has loaded as a platform Bitmap.
            Assert.All(UiStart.OnUi(() => electronic.TopArtists.ToArray()), a => Assert.IsType<Bitmap>(a.Cover.NativeImage));
            var tags = UiStart.OnUi(() => genres.Genres.OfType<TagsViewModel>().Single().TagViewModels.ToArray());
            // The tags view model offers twenty tags, each image a loaded Bitmap.
            Assert.Equal(20, tags.Length);
            Assert.All(tags, t => Assert.IsType<Bitmap>(t.Image.NativeImage));

            Thread.Sleep(1100);
            // A tag leads to a web search for the tag name prefixed with "#".
            Do(() => genres.SelectedTagCommand.Execute("blues"));
            UiStart.WaitFor(() => _search.SearchText == "#blues" && !_search.IsSearching, "the tag's search");
            Assert.Equal(new[] { "Jay-Ohm - Resistor Tales: Capacitor Blues" }, Albums(_search));

            Thread.Sleep(1100);
            // An artist leads to that artist's top tracks, grouped here into one album.
            Do(() => genres.SelectedArtistCommand.Execute("Jay-Ohm"));
            UiStart.WaitFor(() => _search.SearchText == "Jay-Ohm" && !_search.IsSearching, "the artist's top tracks");
            Assert.Equal(new[] { "Jay-Ohm - Resistor Tales: Ohm's Law, Capacitor Blues, Short Circuit" }, Albums(_search));
        }

        [Fact]
        public void SharesATrackLinkAndNoticesANewVersion()
        {
            // As the row's share command does behind its window: the link is made from the track
            // and the video the content search finds for it.
            Search(_search, "Slow Signal");
            var track = UiStart.OnUi(() => _search.SearchResultViewModel.Albums.Single().Tracks.Single().Track);
            // Built on the UI thread for the found track, as the row's command would build it.
            var share = UiStart.OnUi(() => new ShareTracksViewModel(UiStart.Context, track));
            Do(() => share.Process());
            // The wait ends on either outcome, so a failed share shows up as a failing assert
            // rather than a timeout.
            UiStart.WaitFor(() => share.SharingLink != null || share.IsError, "the share link");
            // The expected id is SHA-1 over "artist|track|video id" in UTF-8, written as hex
            // without dashes. The link keeps its first ten characters, lower-cased.
            var id = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("Nova Lark|Slow Signal|sLw_S1gn4lQ"))).Replace("-", "");
            Assert.Equal("http://www.share-site.example/?id=" + id.Substring(0, 10).ToLowerInvariant(), UiStart.OnUi(() => share.SharingLink));

            // The check at start found the newer version; the settings' check finds it too.
            UiStart.WaitFor(() => UiStart.Main.HasNewVersion, "the update notice");
            var settings = UiStart.Main.SettingsViewModel;
            // HasChecked marks the end of the settings' own check, and HasUpdate is its result.
            Do(() => settings.CheckForUpdateCommand.Execute(null));
            UiStart.WaitFor(() => settings.HasChecked, "the settings' update check");
            Assert.True(UiStart.OnUi(() => settings.HasUpdate));
        }

        /// <summary>
        /// The search context the code allows: one without an info search controller.
        /// </summary>
        private class NoControllerSearchContext : ISearchContext
        {
            /// <summary>
            /// Every member except the controller passes through to the program's own search
            /// context.
            /// </summary>
            private readonly ISearchContext _context = UiStart.Context.SearchContext;
            /// <summary>
            /// No controller is the case under test.
            /// </summary>
            public IInfoSearchController InfoSearchController { get { return null; } }
            public IAlbumCoverValidator CoverValidator { get { return _context.CoverValidator; } }
            public IGenreInfoLoader GenreInfoLoader { get { return _context.GenreInfoLoader; } }
            public ISuggestor Suggestor { get { return _context.Suggestor; } }
            public ServiceAvailabilityChecker LastFmAvailabilityChecker { get { return _context.LastFmAvailabilityChecker; } }
            public IVideoIdExtractor VideoIdExtractor { get { return _context.VideoIdExtractor; } }
        }

        [Fact]
        public void ClearsAndGoesBackWithoutAnInfoSearchController()
        {
            // A view model of its own, so the shared web search's history is left untouched.
            var search = UiStart.OnUi(() => new SearchViewModel(UiStart.Context, new NoControllerSearchContext()));
            // Clearing twice, then going back with no history and no controller, must neither
            // throw nor leave any text or albums.
            Do(() =>
            {
                search.ClearAllChunksCommand.Execute(null);
                search.ClearAllChunksCommand.Execute(null);
                search.PreviousSearchCommand.Execute(null);
            });
            Assert.Equal(new object[] { "", 0 }, UiStart.OnUi(() => new object[] { search.SearchText, search.SearchResultViewModel.Albums.Count }));
        }

        [Fact]
        public void SearchResultFlagFollowsTheWebTabAfterAVisitToHistory()
        {
            var main = UiStart.Main;
            // The web result is emptied first, so HasSearchResult has to read false later.
            Do(() => _search.ClearAllChunksCommand.Execute(null));
            // Visiting the history tab creates its result view model, which the wait below checks
            // for.
            Do(() => main.SelectedTabIndex = 1);
            UiStart.WaitFor(() => main.HistorySearchViewModel.SearchResultViewModel != null, "the history result");
            Do(() => main.SelectedTabIndex = 0);
            // An album coming into the history result while the empty web result shows.
            var history = UiStart.OnUi(() => main.HistorySearchViewModel.SearchResultViewModel.Albums);
            var album = UiStart.OnUi(() => new AlbumViewModel(UiStart.Context, new Album("Elsewhere", "Someone Else")));
            // The history result changes while the empty web tab is selected. HasSearchResult has
            // to follow the web result, not this change.
            Do(() => history.Add(album));
            Assert.False(UiStart.OnUi(() => main.HasSearchResult));
            // Removed again, so the shared history result ends as it was found.
            Do(() => history.Remove(album));
        }

        [Fact]
        public void AlbumsPresentAtTheStartKeepOneSelectedTrackAndTheHighlights()
        {
            // This search gives albums to copy into a result that holds them from the start.
            Search(_search, "a");
            var words = new ObservableCollection<string> { "a" };
            var result = UiStart.OnUi(() =>
            {
                // The album models go into a fresh SearchResult before the view model is built.
                // The view model therefore finds them already present instead of having them added
                // later.
                var searchResult = new SearchResult();
                foreach (var a in _search.SearchResultViewModel.Albums)
                    searchResult.Albums.Add(a.AlbumModel);
                return new SearchResultViewModel(UiStart.Context, searchResult, words);
            });
            var albums = UiStart.OnUi(() => result.Albums.ToArray());
            // Two selections in two albums, one after the other.
            Do(() => albums[0].SelectedTrack = albums[0].Tracks[0]);
            Do(() => albums[1].SelectedTrack = albums[1].Tracks[0]);
            // Only the last selection stays: the result's track is the second album's, and the
            // first album's selection is cleared. The albums highlight the words that were passed
            // in.
            Assert.Equal(new object[] { albums[1].Tracks[0], null, words }, UiStart.OnUi(() => new object[] { result.SelectedTrack, albums[0].SelectedTrack, albums[0].WordsToHighlight }));
        }

        [Fact]
        public void GenreShowsEachArtistOnceAndOnlyWhileTheGenreListsIt()
        {
            // The program's unknown-album image serves as a ready cover.
            var cover = UiStart.OnUi(() => ImageTools.Instance.CreateImageFromNative(Player.UI.Properties.Resources.ImgUnknownAlbumCover));
            var genre = new Genre("test");
            // Thirty artists still without a cover, then ten with one.
            foreach (var i in Enumerable.Range(0, 40))
                genre.TopArtists.Add(new Artist("Artist " + i) { Cover = i < 30 ? null : cover });
            // Kept so its cover can be set after the list has been reset.
            var first = genre.TopArtists[0];
            var view = UiStart.OnUi(() => new GenreViewModel(UiStart.Context, genre));
            // One page of forty artists yields ten, the ten that already have a cover.
            Do(() => view.AppendNextPage());
            Assert.Equal(10, UiStart.OnUi(() => view.TopArtists.Count));

            // The genre's list is reset; then the cover of an artist no longer listed arrives.
            Do(() =>
            {
                // Both steps run in one UI call. The late cover of an artist no longer listed must
                // not bring that artist back.
                genre.TopArtists.Clear();
                first.Cover = cover;
            });
            Assert.Empty(UiStart.OnUi(() => view.TopArtists.ToArray()));
        }

        [Fact]
        public void ASavedVolumeOfZeroReachesThePlayer()
        {
            var player = UiStart.Context.PlaybackContext.Player;
            var settings = UiStart.Context.GlobalContext.UserSettings;
            // Saved here and restored inside the same UI call, so later tests see the user's
            // volume unchanged.
            var saved = settings.VolumeLevel;
            var volume = UiStart.OnUi(() =>
            {
                // The player starts at 50, so a result of 0 can only come from the saved setting.
                player.Volume = 50;
                settings.VolumeLevel = 0;
                // Constructing the view model applies the saved level to the player, and a zero
                // has to come through as zero.
                new PlaybackViewModel(UiStart.Context);
                var result = player.Volume;
                player.Volume = saved;
                settings.VolumeLevel = saved;
                return result;
            });
            Assert.Equal(0, volume);
        }
    }
}
