/*
 * Wraps a SettingsViewModel built from the application context for a save-settings view; the
 * property can be replaced later and raises a change notification only when a different instance
 * is assigned.
 */
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.ViewModels
{
    internal class SaveSettingsViewModel : UiSyncedViewModel
    {

        #region private fields

        private SettingsViewModel _settingsViewModel;

        #endregion

        #region constructor

        public SaveSettingsViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            // Each instance builds its own SettingsViewModel from the same context.
            _settingsViewModel = new SettingsViewModel(applicationContext);
        }

        #endregion

        #region public methods

        public SettingsViewModel SettingsViewModel
        {
            get { return _settingsViewModel; }
            set
            {
                if (_settingsViewModel == value) return;
                _settingsViewModel = value;
                NotifyPropertyChanged("SettingsViewModel");
            }
        }

        #endregion
    }
}
