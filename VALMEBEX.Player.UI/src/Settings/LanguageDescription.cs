/*
 * One interface language the settings offer: its IETF culture name and its own name for itself.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using VALMEBEX.Player.UI.LanguageManager;

namespace VALMEBEX.Player.UI.Settings
{
    public class LanguageDescription
    {
        public LanguageDescription(CultureInfo culture)
        {
            CultureName = culture.IetfLanguageTag;
            Name = culture.NativeName;
        }

        public string CultureName { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// One entry per language the translations exist in.
        /// </summary>
        public static ObservableCollection<LanguageDescription> InitializeLanguages()
        {
            var languages = new ObservableCollection<LanguageDescription>();
            foreach (var culture in TranslationManager.Instance.Languages)
            {
                languages.Add(new LanguageDescription(culture));
            }
            return languages;
        }
    }
}
