/*
 * Edits user settings from the settings screen. Most properties read and write straight through
 * the UserSettings object of the global context, and language and theme changes also take effect
 * at once through the translation manager and the color theme manager. The constructor loads the
 * lists of languages and themes and picks the current ones from the stored settings. Update
 * checking runs once: the first CheckForUpdateCommand subscribes to a ProgramUpdateChecker and
 * starts it. Its notifications feed IsUpdateChecking, HasUpdate and HasChecked, and once a check
 * has ended or found an update, the same command opens the update page instead. Other commands
 * choose a save folder, restart the program and open a web page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Settings;
using VALMEBEX.Player.UI.Tools;
using ThemeDescription = VALMEBEX.Player.UI.Tools.ColorThemeManager.ThemeDescription;
using Application = System.Windows.Application;

namespace VALMEBEX.Player.UI.ViewModels
{
    /// <summary>
    /// Settings View Model.
    /// </summary>
    internal class SettingsViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// The page opened by FollowUsOnFacebookCommand.
        /// </summary>
        private const string DravotoFacebookPage = "http://www.social.example/ProductPage";

        #region Public events, Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public SettingsViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;

            if (applicationContext.GlobalContext.UserSettings == null)
            {
                // User settings must be present because nearly every property reads and writes
                // through them.
                throw new NullReferenceException("UserSettings");
            }

            _userSettings = _applicationContext.GlobalContext.UserSettings;
            _systemSettings = _applicationContext.GlobalContext.SystemSettings;

            SupportedLanguages = new ObservableCollection<LanguageDescription>();
            _hasChecked = false;
            // Must run after _userSettings is assigned, since the current language is looked up by
            // the stored culture name.
            InitializeLanguages();

            Themes = new ObservableCollection<ThemeDescription>();
            // InitializeThemes replaces the empty collection above with the theme manager's own
            // collection.
            InitializeThemes();

            // Created here but not yet subscribed; its handlers are attached by the first
            // CheckForUpdateCommand.
            _programUpdateChecker = new ProgramUpdateChecker();
        }


        private void InitializeThemes()
        {
            ColorThemeManager manager = _applicationContext.GlobalContext.ColorThemeManager;
            Themes = manager.Themes;

            // The stored theme name is tried first. If no theme has that name, the theme named
            // Raspberry is used, and its name is cached so that CurrentThemeName starts in step
            // with CurrentTheme.
            _currentTheme = Themes.FirstOrDefault(x => x.Name == _userSettings.ColorTheme);

            if (_currentTheme == null)
            {
                _currentTheme = Themes.FirstOrDefault(x => x.Name == "Raspberry");
            }

            _currentThemeName = _currentTheme.Name;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Mirrors the checker's IsChecking while a check runs.
        /// </summary>
        public bool IsUpdateChecking
        {
            get
            {
                return _isUpdateChecking;
            }
            set
            {
                if (_isUpdateChecking == value)
                {
                    return;
                }

                _isUpdateChecking = value;
                NotifyPropertyChanged("IsUpdateChecking");
            }
        }

        /// <summary>
        /// Mirrors the checker's HasUpdate. Once this is true, CheckForUpdateCommand opens the
        /// update page instead of checking again.
        /// </summary>
        public bool HasUpdate
        {
            get
            {
                return _hasUpdate;
            }
            set
            {
                if (_hasUpdate == value)
                {
                    return;
                }

                _hasUpdate = value;
                NotifyPropertyChanged("HasUpdate");
            }
        }

        /// <summary>
        /// Specifies user's save folder.
        /// </summary>
        public string SaveToFolder
        {
            get
            {
                // Always read from the settings object, so a value changed there is what the view
                // shows.
                return _userSettings.SaveToFolder;
            }
            set
            {
                if (_saveToFolder == value)
                {
                    return;
                }

                _saveToFolder = value;
                // Written through to the user settings; the folder browse dialog also sets the
                // folder through this setter.
                _userSettings.SaveToFolder = _saveToFolder;
                NotifyPropertyChanged("SaveToFolder");
            }
        }

        /// <summary>
        /// Specifies if user should be prompted to select folder to save.
        /// </summary>
        public bool IsSaveToFolderAutomatically
        {
            get
            {
                return _userSettings.IsSaveToFolderAutomatically;
            }
            set
            {
                // Compared with the stored value, so an unchanged value causes neither a write nor
                // a notification.
                if (_userSettings.IsSaveToFolderAutomatically == value)
                {
                    return;
                }
                _isSaveToFolder = value;
                _userSettings.IsSaveToFolderAutomatically = _isSaveToFolder;
                NotifyPropertyChanged("IsSaveToFolderAutomatically");
            }
        }

        /// <summary>
        /// Property for storing settings parameter.
        /// </summary>
        public bool IsCreateDirectoryStructureForAlbum
        {
            get
            {
                return _userSettings.IsCreateDirectoryStructureForAlbum;
            }
            set
            {
                if (_userSettings.IsCreateDirectoryStructureForAlbum == value)
                {
                    return;
                }

                _isCreateDirectoryStructureForAlbum = value;
                _userSettings.IsCreateDirectoryStructureForAlbum = _isCreateDirectoryStructureForAlbum;
                NotifyPropertyChanged("IsCreateDirectoryStructureForAlbum");
            }
        }

        /// <summary>
        /// Property for store settings parameter.
        /// </summary>
        public int LimitOfSpeedDownload
        {
            get
            {
                return _userSettings.LimitOfSpeedDownload;
            }
            set
            {
                if (_userSettings.LimitOfSpeedDownload == value)
                {
                    return;
                }

                _limitOfSpeedDownload = value;
                _userSettings.LimitOfSpeedDownload = _limitOfSpeedDownload;
                NotifyPropertyChanged("LimitOfSpeedDownload");
            }
        }

        /// <summary>
        /// Supported languages.
        /// </summary>
        public ObservableCollection<LanguageDescription> SupportedLanguages
        {
            get;
            private set;
        }

        /// <summary>
        /// Specifies current language.
        /// </summary>
        public LanguageDescription CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                // InitializeLanguages passes null when no language matches the stored culture.
                // While the field is still null this returns early, so no culture is applied and
                // none is stored.
                if (_currentLanguage == value)
                {
                    return;
                }
                _currentLanguage = value;
                // The description's culture name is turned into a CultureInfo and given to the
                // translation manager, so the UI language changes at once. The name is then stored
                // as the user's culture.
                _applicationContext.GlobalContext.TranslationManager.CurrentLanguage = CultureInfo.GetCultureInfoByIetfLanguageTag(_currentLanguage.CultureName);
                NotifyPropertyChanged("CurrentLanguage");
                _userSettings.Culture = _currentLanguage.CultureName;
            }
        }

        /// <summary>
        /// Available color themes.
        /// </summary>
        public ObservableCollection<ThemeDescription> Themes
        {
            get; 
            private set;
        }

        /// <summary>
        /// Specifies current color theme.
        /// </summary>
        public string CurrentThemeName
        {
            get
            {
                return _currentThemeName;
            }
            set
            {
                if (_currentThemeName == value)
                {
                    return;
                }

                _currentThemeName = value;
                // Persists the name and sends a ThemeChanged statistics event that
                // carries it. Setting only the name does not repaint anything; CurrentTheme does
                // that.
                _applicationContext.GlobalContext.UserSettings.ColorTheme = _currentThemeName;

                _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.ThemeChanged, _currentThemeName);

                NotifyPropertyChanged("CurrentThemeName");
            }
        }

        /// <summary>
        /// Specifies current color theme.
        /// </summary>
        public ThemeDescription CurrentTheme
        {
            get
            {
                return _currentTheme;
            }
            set
            {
                if (_currentTheme == value)
                {
                    return;
                }

                _currentTheme = value;
                // Goes through CurrentThemeName so the name is persisted and logged before the
                // theme manager applies the theme by name.
                CurrentThemeName = _currentTheme.Name;

                _applicationContext.GlobalContext.ColorThemeManager.ChangeTheme(CurrentTheme.Name);

                NotifyPropertyChanged("CurrentTheme");
            }
        }

        /// <summary>
        /// Flag to determine if any check was done.
        /// </summary>
        public bool HasChecked
        {
            get
            {
                return _hasChecked;
            }
            set
            {
                if (_hasChecked == value)
                {
                    return;
                }

                _hasChecked = value;
                NotifyPropertyChanged("HasChecked");
            }
        }

        /// <summary>
        /// Current programm version.
        /// </summary>
        public string ProgramVersion
        {
            get
            {
                // The version of the assembly that holds this code, in the four-part
                // Version.ToString form.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        #endregion

        #region Commands
        public ICommand CheckForUpdateCommand
        {
            get
            {
                if (_checkForUpdateCommand == null)
                {
                    // Created on first access and reused afterwards.
                    _checkForUpdateCommand = new DelegateCommand(CheckForUpdateExecute);
                }
                return _checkForUpdateCommand;
            }
        }

        public ICommand FollowUsOnFacebookCommand
        {
            get
            {
                if (_followUsOnFacebookCommand == null)
                {
                    _followUsOnFacebookCommand = new DelegateCommand(FollowUsOnFacebookExecute);
                }
                return _followUsOnFacebookCommand;
            }
        }

        /// <summary>
        /// Gets Browser dialog command.
        /// </summary>
        public ICommand BrowserDialogToSaveFolder
        {
            get
            {
                if (_browserDialogToSaveFolder == null)
                {
                    _browserDialogToSaveFolder = new DelegateCommand(BrowserDialogToSaveFolderCommandExecute);
                }

                return _browserDialogToSaveFolder;
            }
        }

        public ICommand RestartApplication
        {
            get
            {
                if (_restartApplication == null)
                {
                    _restartApplication = new DelegateCommand(RestartApplicationCommandExecute);
                }

                return _restartApplication;
            }
        }
        #endregion

        #region Private methods
        private void OnProgramUpdateCheckerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var checker = sender as ProgramUpdateChecker;
            // Only notifications sent by a ProgramUpdateChecker are mirrored. IsChecking and
            // HasUpdate map to this view model's properties, and other names are ignored.
            if (checker != null)
            {
                if (e.PropertyName == "IsChecking")
                {
                    IsUpdateChecking = checker.IsChecking;
                    return;
                }

                if (e.PropertyName =="HasUpdate")
                {
                    HasUpdate = checker.HasUpdate;
                    return;
                }
            }
        }

        private void OnProgramUpdateCheckerCompleted(object sender, EventArgs e)
        {
            // Either ending event detaches both ending handlers, so each check ends once.
            // HasChecked then switches CheckForUpdateCommand to opening the update page.
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;

            HasChecked = true;
        }

        private void OnProgramUpdateCheckerErrorOccurred(object sender, EventArgs e)
        {
            // An error ends the check the same way completion does, so a failed check is not
            // started again by the same command.
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;

            HasChecked = true;
        }

        /// <summary>
        /// Shows folder select dialog and changes value save to folder.
        /// </summary>
        private void BrowserDialogToSaveFolderCommandExecute()
        {
            // The dialog opens at the stored folder, with a caption from the translation manager.
            var folderBrowserDialog = new FolderBrowserDialog
            {
                SelectedPath = _userSettings.SaveToFolder,
                ShowNewFolderButton = true,
                Description = (string)_applicationContext.GlobalContext.TranslationManager.Translate("wndSavePathCaption")
            };

            // Only OK changes the setting, and it goes through SaveToFolder so the value is
            // persisted and notified.
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                SaveToFolder = folderBrowserDialog.SelectedPath;
                return;
            }

            // On any other result the stored folder is left as it was.
            folderBrowserDialog.SelectedPath = _userSettings.SaveToFolder;
        }

        private void RestartApplicationCommandExecute()
        {
            // The entry assembly's full path is started as a new process before the current
            // application shuts down, whatever the working directory is.
            var programName = Assembly.GetEntryAssembly().Location;
            if (programName != null)
            {
                Process.Start(programName);
            }

            Application.Current.Shutdown();
        }

        private void CheckForUpdateExecute()
        {
            // After a finished check, or once an update is known, the command opens the download
            // page instead of checking again.
            if (HasChecked || HasUpdate)
            {
                GetNewVersion();
                return;
            }

            // Handlers are attached before CheckForUpdates is called, so notifications raised
            // during the call are received.
            _programUpdateChecker.Completed += OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred += OnProgramUpdateCheckerErrorOccurred;
            _programUpdateChecker.PropertyChanged += OnProgramUpdateCheckerPropertyChanged;

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // The running version and the stored UI language are passed to the checker; that is the
            // chosen one, or the stored culture when no supported language matches it.
            CultureInfo culture = CultureInfo.GetCultureInfoByIetfLanguageTag(_userSettings.Culture);

            _programUpdateChecker.CheckForUpdates(version, culture);
        }

        private void FollowUsOnFacebookExecute()
        {
            // Process.Start opens the page with the system's default handler.
            Process.Start(DravotoFacebookPage);
        }
        #endregion


        #region Private members
        /// <summary>
        /// Method to initialisize language settings.
        /// </summary>
        private void InitializeLanguages()
        {
            // The language list comes from LanguageDescription. The current language is matched by
            // the stored culture name, and assigning it through CurrentLanguage also applies it.
            SupportedLanguages = LanguageDescription.InitializeLanguages();
            CurrentLanguage = SupportedLanguages.FirstOrDefault(lang => lang.CultureName == _userSettings.Culture);
            // The language chosen at load time is kept separately from later selections.
            _loadedLanguage = CurrentLanguage;
        }

        /// <summary>
        /// Opens the page to get new version.
        /// </summary>
        private void GetNewVersion()
        {
            // The update address is read from the translation manager under the key GetUpdateUrl
            // and opened with Process.Start.
            Process.Start((string)_applicationContext.GlobalContext.TranslationManager.Translate("GetUpdateUrl"));
        }


        /// <summary>
        /// Created in the constructor; CheckForUpdateExecute attaches its handlers.
        /// </summary>
        private ProgramUpdateChecker _programUpdateChecker;

        /// <summary>
        /// Specifies user's save folder private container.
        /// </summary>
        private string _saveToFolder = string.Empty;

        /// <summary>
        /// Specifies State of open save dialog.
        /// </summary>
        private bool _isSaveToFolder;

        /// <summary>
        /// Specifies State of create directory structure for album.
        /// </summary>
        private bool _isCreateDirectoryStructureForAlbum;

        /// <summary>
        /// Speed of downloads.
        /// </summary>
        private int _limitOfSpeedDownload;

        /// <summary>
        /// Specifies State of vk content.
        /// </summary>
        private bool _isVkContentEnabled;

        /// <summary>
        /// Specifies State of youtube content.
        /// </summary>
        private bool _isYoutubeContentEnabled;

        /// <summary>
        /// Specifies current language.
        /// </summary>
        private LanguageDescription _currentLanguage;

        /// <summary>
        /// Specifies loaded language.
        /// </summary>
        private LanguageDescription _loadedLanguage;

        /// <summary>
        /// Container.
        /// </summary>
        private bool _hasChecked;

        /// <summary>
        /// Update checking state.
        /// </summary>
        private bool _isUpdateChecking;


        /// <summary>
        /// Has update.
        /// </summary>
        private bool _hasUpdate;

        /// <summary>
        /// Application context.
        /// </summary>
        private IApplicationContext _applicationContext;

        /// <summary>
        /// User settings.
        /// </summary>
        private UserSettings _userSettings;

        /// <summary>
        /// System settings.
        /// </summary>
        private SystemSettings _systemSettings;

        /// <summary>
        /// Browser dialog to save folder command.
        /// </summary>
        private DelegateCommand _browserDialogToSaveFolder;

        /// <summary>
        /// Restarting application.
        /// </summary>
        private DelegateCommand _restartApplication;

        private DelegateCommand _checkForUpdateCommand;

        private DelegateCommand _followUsOnFacebookCommand;

        /// <summary>
        /// Cahnge theme command.
        /// </summary>
        private DelegateCommand _changeThemeCommand;

        /// <summary>
        /// The theme selected in the list, kept in step with _currentThemeName by the CurrentTheme
        /// setter.
        /// </summary>
        private ThemeDescription _currentTheme;

        /// <summary>
        /// Current Theme Name.
        /// </summary>
        private string _currentThemeName;
        #endregion
    }
}
