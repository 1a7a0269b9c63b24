/*
 * Backs the license key entry dialog. Typing updates Key, which recomputes IsKeyValid. Accept
 * stores a valid key in system settings, refreshes the license checker and the expiring-keys
 * controller, logs whether the key is permanent or expiring, and broadcasts that paid features
 * changed. The static ShowModalDialog builds a fresh view model for each call, closes the window
 * whenever Result changes, and returns that result.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class EnterKeyViewModel : UiSyncedViewModel
    {
        #region Fields
        private string _key;
        private bool _isKeyValid;
        private IApplicationContext _applicationContext;
        private DialogResult _dialogResult;
        private ICommand _backCommand;
        private ICommand _acceptCommand;
        #endregion

        #region Constructor

        /// <summary>
        /// The base constructor reads the dispatcher from applicationContext, so it must not be
        /// null.
        /// </summary>
        public EnterKeyViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;
        }
        #endregion

        #region Properties
        public string Key
        {
            get { return _key; }
            set
            {
                if (_key == value)
                    return;

                _key = value;

                // Validity is recomputed before Key is announced, so listeners of Key already see
                // an IsKeyValid that matches the new text.
                UpdateIsKeyValid();

                NotifyPropertyChanged("Key");
            }
        }

        /// <summary>
        /// Written only by UpdateIsKeyValid.
        /// </summary>
        public bool IsKeyValid
        {
            get { return _isKeyValid; }
            private set
            {
                if (_isKeyValid == value)
                    return;

                _isKeyValid = value;

                NotifyPropertyChanged("IsKeyValid");
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                if (_backCommand == null)
                {
                    _backCommand = new DelegateCommand(BackCommandExecute);
                }

                return _backCommand;
            }
        }

        public ICommand AcceptCommand
        {
            get
            {
                if(_acceptCommand == null)
                {
                    _acceptCommand = new DelegateCommand(AcceptCommandExecute);
                }

                return _acceptCommand;
            }
        }
        #endregion
        #region Methods
        public DialogResult Result
        {
            get { return _dialogResult; }
            private set
            {
                if (_dialogResult == value)
                    return;

                _dialogResult = value;
                NotifyPropertyChanged("Result");
            }
        }

        #region ModalDialogResult Enum
        /// <summary>
        /// None remains when the window is closed without any command, Cancel when Accept runs with
        /// an invalid key, and BackToPurchase when Back is chosen.
        /// </summary>
        public enum DialogResult
        {
            /// <summary>
            /// Result is None
            /// </summary>
            None,
            Cancel,
            KeyAccepted,
            BackToPurchase
        }
        #endregion

        /// <summary>
        /// Each call creates its own view model, so no key or result carries over between dialogs.
        /// </summary>
        public static DialogResult ShowModalDialog(Window dialogView, IApplicationContext applicationContext)
        {
            EnterKeyViewModel viewModel;
            try
            {
                viewModel = new EnterKeyViewModel(applicationContext);
                viewModel.PropertyChanged += (s, e) => OnDialogPropertyChanged(dialogView, e);
                dialogView.Owner = System.Windows.Application.Current.MainWindow;
                dialogView.DataContext = viewModel;
                dialogView.Owner = System.Windows.Application.Current.MainWindow;
                // Blocks until a Result change or the user closes the window.
                dialogView.ShowDialog();
            }
            finally
            {
                dialogView.DataContext = null;
            }

            // Holds None if the user closed the window without using a command.
            return viewModel.Result;
        }

        private static void OnDialogPropertyChanged(Window dialogView, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Result")
            {
                dialogView.Close();
            }
        }
        #endregion

        #region helpers

        private void BackCommandExecute()
        {
            Result = DialogResult.BackToPurchase;
        }

        /// <summary>
        /// An invalid key ends the dialog with Cancel rather than leaving it open for another
        /// attempt.
        /// </summary>
        private void AcceptCommandExecute()
        {
            if (!IsKeyValid)
            {
                Result = DialogResult.Cancel;
                return;
            }

            try
            {
                // The key and its local activation time are written to settings before
                // UpdateLicense and Restart run, and IsLicenseValid is read only after
                // UpdateLicense.
                _applicationContext.GlobalContext.SystemSettings.PaidFeaturesLicenseKey = Key;
                _applicationContext.GlobalContext.SystemSettings.KeyActivationDate = DateTime.Now;
                _applicationContext.PaidFeaturesContext.LicenseChecker.UpdateLicense();
                _applicationContext.PaidFeaturesContext.ExpiratedKeysController.Restart();

                // A statistics event is recorded only when the refreshed checker reports a valid
                // license, and IsExpirationKey picks between the forever and expiration events.
                if (_applicationContext.PaidFeaturesContext.LicenseChecker.IsLicenseValid)
                {
                    if (!_applicationContext.PaidFeaturesContext.LicenseChecker.IsExpirationKey(Key))
                    {
                        _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.TracksUnlimitedKeyAccepted);
                    }
                    else
                    {
                        _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.TracksUnlimitedExpirationKeyAccepted);
                    }
                }

                // The broadcast carries no payload and is sent whether or not the license turned
                // out valid.
                Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.UpdateLicenseStatus, null);
            }
            catch (Exception)
            {

            }

            // Any key that passed CheckKey ends with KeyAccepted, even when IsLicenseValid was
            // false afterwards.
            Result = DialogResult.KeyAccepted;
        }
        
        /// <summary>
        /// A key counts as valid only when CheckKey accepts it and it is not listed in
        /// GiveAway.Keys.
        /// </summary>
        private void UpdateIsKeyValid()
        {
            IsKeyValid = _applicationContext.PaidFeaturesContext.LicenseChecker.CheckKey(Key)
                         && !GiveAway.Keys.Contains(Key);
        }
        #endregion
    }
}
