/*
 * Creates the settings, UI-thread dispatcher, translation and color theme services that the rest
 * of the app shares. User and system settings each get their own registry key, and the system
 * settings also receive a second key named for license data. The translation manager is a
 * process-wide singleton that this context configures and then exposes.
 */
using VALMEBEX.Player.UI.Settings;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    using System.Windows.Threading;
    using LanguageManager;
    using VALMEBEX.Player.UI.Tools;

    internal class DefaultGlobalContext : IGlobalContext
    {
        internal const string RegistryPathUserSettings     = @"SOFTWARE\MP3Jam\UserSettings";
        internal const string RegistryPathSystemSettings   = @"SOFTWARE\MP3Jam\SystemSettings";
        private const string RegistryPathSystemSettingsLicense = @"SOFTWARE\Classes\CLSID\{130F8154-E804-4BD5-A07B-35BE69039715}";

        public DefaultGlobalContext()
        {
            InitializeContext();
        }

        #region Implementation of IGlobalContext

        public UserSettings UserSettings { get; private set; }
        public SystemSettings SystemSettings { get; private set; }
        public Dispatcher MainDispatcher { get; private set; }
        public TranslationManager TranslationManager { get; private set; }
        public ColorThemeManager ColorThemeManager { get; private set; }
        
        #endregion

        private void InitializeContext()
        {
            UserSettings = new UserSettings(RegistryPathUserSettings);
            SystemSettings = new SystemSettings(RegistryPathSystemSettings, RegistryPathSystemSettingsLicense);
            
            // Captures the dispatcher of the thread that constructs this context, so the context
            // must be built on the UI thread for MainDispatcher to marshal work there.
            MainDispatcher = Dispatcher.CurrentDispatcher;

            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider(Properties.Player_UI.ResourceManager);
            TranslationManager = TranslationManager.Instance;

            ColorThemeManager = new ColorThemeManager();
        }
    }
}
