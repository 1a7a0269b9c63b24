/*
 * Holds app-wide settings, the main UI dispatcher, translation and color themes.
 * DefaultPaidFeaturesContext reads SystemSettings.AppVersion for payment links and hands this
 * context to licensing.
 */
using VALMEBEX.Player.UI.LanguageManager;
using VALMEBEX.Player.UI.Settings;
using VALMEBEX.Player.UI.Tools;
using System.Windows.Threading;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IGlobalContext
    {
        UserSettings UserSettings { get; }

        SystemSettings SystemSettings { get; }
        
        Dispatcher MainDispatcher { get; }

        TranslationManager TranslationManager { get; }
        
        ColorThemeManager ColorThemeManager { get; }
    }
}
