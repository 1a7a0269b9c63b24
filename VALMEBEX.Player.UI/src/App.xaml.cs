/*
 * Starts the player on the UI thread: the application context, the stored colour theme and the
 * main window over the main view model. On exit the context is disposed and the clock stopped.
 */
using System;
using System.Windows;
using VALMEBEX.Player.UI.Contexts.Default;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.ViewModels;

namespace VALMEBEX.Player.UI
{
    public partial class App : Application
    {
        private DefaultApplicationContext _applicationContext;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _applicationContext = AppStarter.Start();

            var colorThemeManager = _applicationContext.GlobalContext.ColorThemeManager;
            colorThemeManager.ThemeChanged += OnThemeChanged;
            colorThemeManager.ChangeTheme(_applicationContext.GlobalContext.UserSettings.ColorTheme);

            MainWindow = new MainWindow { DataContext = new MainViewModel(_applicationContext) };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_applicationContext != null)
            {
                AppStarter.Stop(_applicationContext);
            }

            base.OnExit(e);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            var dictionaries = Resources.MergedDictionaries;
            dictionaries[dictionaries.Count - 1] = new ResourceDictionary { Source = ((ColorThemeManager)sender).CurrentTheme.Source };
        }
    }
}
