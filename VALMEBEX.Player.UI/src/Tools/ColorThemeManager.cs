/*
 * Lists the colour themes of the theme assembly and keeps the current one. ChangeTheme announces
 * the new theme through ThemeChanged; the application swaps the theme's resource dictionary in
 * its handler, so this class holds no WPF type.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace VALMEBEX.Player.UI.Tools
{
    public class ColorThemeManager
    {
        public ColorThemeManager()
        {
            Themes = new ObservableCollection<ThemeDescription>
            {
                new ThemeDescription("Raspberry"),
                new ThemeDescription("Night")
            };
            CurrentTheme = Themes[0];
        }

        public event EventHandler ThemeChanged;

        public ObservableCollection<ThemeDescription> Themes { get; private set; }

        public ThemeDescription CurrentTheme { get; private set; }

        /// <summary>
        /// A name no theme has leaves the current theme as it is.
        /// </summary>
        public void ChangeTheme(string name)
        {
            var theme = Themes.FirstOrDefault(x => x.Name == name);
            if (theme == null || theme == CurrentTheme)
            {
                return;
            }

            CurrentTheme = theme;
            var handler = ThemeChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public class ThemeDescription
        {
            public ThemeDescription(string name)
            {
                Name = name;
                Source = new Uri("/VALMEBEX.Player.Theme;component/src/Themes/" + name + ".xaml", UriKind.Relative);
            }

            public string Name { get; private set; }

            /// <summary>
            /// Where the theme's resource dictionary is.
            /// </summary>
            public Uri Source { get; private set; }
        }
    }
}
