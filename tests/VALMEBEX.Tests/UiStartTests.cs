/*
 * Starts the program once on the single UI thread the tests share and checks what that start
 * builds: the contexts, settings that persist through the settings screen, and playing a search
 * result and moving along it. Every view-model access goes through UiStart's dispatcher. The tests
 * poll with WaitFor until background work shows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using VALMEBEX.Player.UI;
using VALMEBEX.Player.UI.Contexts.Default;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Settings;
using VALMEBEX.Player.UI.ViewModels;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// The program's start as App runs it, minus the window, on the tests' UI thread; the tests
    /// reach the view models on that thread.
    /// </summary>
    internal static class UiStart
    {
        /// <summary>
        /// Set once inside Started and read by tests only after Start returns.
        /// </summary>
        public static Dispatcher Dispatcher;
        public static DefaultApplicationContext Context;
        public static MainViewModel Main;

        /// <summary>
        /// Lazy runs the start once even if test classes start in parallel. If it throws, Lazy
        /// keeps the exception and every later Start rethrows it.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            // Each run starts without stored user settings; false means no error when the key is
            // absent.
            Registry.CurrentUser.DeleteSubKeyTree(DefaultGlobalContext.RegistryPathUserSettings, false);
            Registry.CurrentUser.CreateSubKey(DefaultGlobalContext.RegistryPathSystemSettings).CreateSubKey("DeltaClock").SetValue("LastNtpServer", "127.0.0.1");
            // One UI thread for all the tests: the one the logic tests start.
            Logic.Start();
            Dispatcher = Logic.Dispatcher;
            // A failure in AppStarter surfaces through OnUi as an exception on the test thread.
            return OnUi(() =>
            {
                Context = AppStarter.Start();
                Main = new MainViewModel(Context);
                return true;
            });
        });

        public static void Start()
        {
            Assert.True(Started.Value);
        }

        /// <summary>
        /// Runs on the UI thread and waits (Mono's Dispatcher cannot Invoke from another thread).
        /// </summary>
        public static T OnUi<T>(Func<T> read)
        {
            // BeginInvoke returns at once; the lambda fills result or error on the UI thread, and
            // done.Set makes them visible before they are read.
            var result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    result = read();
                }
                catch (Exception e)
                {
                    error = e;
                }
                done.Set();
            }));
            // A UI thread busy past 60 s fails the test rather than hanging it, and an error there
            // is rethrown with the original as inner exception.
            Assert.True(done.Wait(60000));
            if (error != null)
                throw new Exception("On the UI thread", error);
            return result;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Up to 2400 polls 50 ms apart, about two minutes plus dispatch time; the last check
            // repeats the condition to fail with what.
            for (var i = 0; i < 2400 && !OnUi(condition); i++)
                Thread.Sleep(50);
            Assert.True(OnUi(condition), what);
        }
    }

    [Collection("services")]
    public class UiStartTests
    {
        [Fact]
        public void StartBuildsTheContextsAndTheMainViewModel()
        {
            UiStart.Start();
            var context = UiStart.Context;

            Assert.All(new object[] { context.GlobalContext, context.StatisticsContext, context.SearchContext, context.DownloadContext,
                                      context.PlaybackContext, context.HistoryContext, context.PaidFeaturesContext }, Assert.NotNull);
            Assert.NotNull(UiStart.Main.SettingsViewModel);
            // The resource is read on the UI thread and must load as a Bitmap.
            Assert.IsType<Bitmap>(UiStart.OnUi(() => Player.UI.Properties.Resources.ImgUnknownAlbumCover));
            Assert.True(context.SearchContext.LastFmAvailabilityChecker.IsAvailable);
            // The paid build: the real checker, and no licence.
            Assert.IsType<LicenseChecker>(context.PaidFeaturesContext.LicenseChecker);
            Assert.False(context.PaidFeaturesContext.LicenseChecker.IsLicenseValid);
        }

        [Fact]
        public void SettingsChangedOnTheSettingsScreenPersist()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The caption is translated before and after the language switch in one UI call, so
            // the two strings show the switch applies at once.
            var translations = UiStart.OnUi(() =>
            {
                var settings = new SettingsViewModel(context);
                var english = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption");
                settings.SaveToFolder = folder;
                settings.CurrentLanguage = settings.SupportedLanguages.Single(x => x.CultureName == "es-ES");
                settings.CurrentTheme = settings.Themes.Single(x => x.Name == "Night");
                var spanish = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption");
                return new[] { english, spanish };
            });

            // A new UserSettings on the same registry path reads back what the screen stored.
            var stored = new UserSettings(DefaultGlobalContext.RegistryPathUserSettings);
            Assert.Equal(folder, stored.SaveToFolder);
            Assert.Equal("es-ES", stored.Culture);
            Assert.Equal("Night", stored.ColorTheme);
            Assert.Equal("Night", context.GlobalContext.ColorThemeManager.CurrentTheme.Name);
            Assert.Equal("Choose the folder to save music to", translations[0]);
            Assert.Equal("Elige la carpeta donde guardar la música", translations[1]);

            // A new settings screen starts from what was stored; back to English for the others.
            Assert.Equal("es-ES", UiStart.OnUi(() =>
            {
                var settings = new SettingsViewModel(context);
                var culture = settings.CurrentLanguage.CultureName;
                settings.CurrentLanguage = settings.SupportedLanguages.Single(x => x.CultureName == "en-US");
                return culture;
            }));

            // A new screen keeps the folder structure turned off, saves a speed limit set back to
            // zero, and checks for updates with a stored culture of no listed language.
            var user = context.GlobalContext.UserSettings;
            UiStart.OnUi(() =>
            {
                user.IsCreateDirectoryStructureForAlbum = false;
                user.LimitOfSpeedDownload = 100;
                user.Culture = "ru-RU";
                var settings = new SettingsViewModel(context);
                // The 100 set first makes this zero a real change, which must still be saved.
                settings.LimitOfSpeedDownload = 0;
                settings.CheckForUpdateCommand.Execute(null);
                return true;
            });
            stored = new UserSettings(DefaultGlobalContext.RegistryPathUserSettings);
            Assert.Equal(new object[] { false, 0 }, new object[] { stored.IsCreateDirectoryStructureForAlbum, stored.LimitOfSpeedDownload });
            // Restores the shared settings for the tests that follow on the same context.
            user.IsCreateDirectoryStructureForAlbum = true;
            user.Culture = "en-US";
        }

        [Fact]
        public void PlaysASearchResultTrackAndMovesAlongTheResult()
        {
            UiStart.Start();
            var search = UiStart.Main.WebSearchViewModel;
            // Past the search's one-second throttle, as other tests search too.
            Thread.Sleep(1100);
            UiStart.OnUi(() =>
            {
                search.SearchText = "Glass Harbour";
                search.SearchCommand.Execute(null);
                return true;
            });
            // Reads view models, so it is only run through OnUi or WaitFor.
            Func<TrackViewModel> findTrack = () => search.SearchResultViewModel.Albums
                .SelectMany(x => x.Tracks).FirstOrDefault(x => x.Track.Name == "Paper Satellites");
            UiStart.WaitFor(() => findTrack() != null, "the track in the result");
            var row = UiStart.OnUi(findTrack).TrackPlaybackViewModel;
            var player = UiStart.Context.PlaybackContext.Player;

            UiStart.OnUi(() =>
            {
                row.PlayCommand.Execute(null);
                return true;
            });
            // The seek below needs the row to be playing with some progress.
            UiStart.WaitFor(() => row.IsPlayed && row.Progress > 0, "playing");
            // Seek to the last percent, so the track soon plays to its end.
            UiStart.OnUi(() =>
            {
                row.SeekBeginCommand.Execute(null);
                row.SeekEndCommand.Execute(99.0);
                return true;
            });
            // Played to the end, the player goes on to the result's next track.
            UiStart.WaitFor(() => player.CurrentTrack.Name == "Glass Harbour", "next track after the end");

            var bar = UiStart.Main.PlaybackViewModel;
            // Awaited so the previous-track command runs on a bar that knows of the move.
            UiStart.WaitFor(() => bar.HasPrevious, "a previous track");
            UiStart.OnUi(() =>
            {
                bar.PrevTrackCommand.Execute(null);
                return true;
            });
            // Previous, then next, must step back to Paper Satellites and forward to Glass Harbour
            // again.
            UiStart.WaitFor(() => player.CurrentTrack.Name == "Paper Satellites", "previous");
            UiStart.OnUi(() =>
            {
                bar.NextTrackCommand.Execute(null);
                return true;
            });
            UiStart.WaitFor(() => player.CurrentTrack.Name == "Glass Harbour", "next");
        }
    }
}
