/*
 * Serves as the data context of a modal purchase prompt. ShowModalDialog binds a window to this
 * object, and each of the four commands sets Result. The change notification for Result closes
 * that window, so ShowModalDialog then returns the chosen value. Derived classes fill FirstLine,
 * SecondLine and IsHugeAlbum, and may call CloseCommandExecute themselves to end the dialog. The
 * window closes only when Result actually changes, so a command that sets the value Result already
 * holds does nothing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class BuyTracksUnlimitedInfoBaseViewModel : UiSyncedViewModel, Licensing.PaidFeatures.ITracksUnlimitedInfoUnlocker
    {
        /// <summary>
        /// Protected so derived view models can reach application services such as the statistics
        /// collector.
        /// </summary>
        protected readonly IApplicationContext _applicationContext;
        #region Fields

        private string _firstLine;
        private string _secondLine;
        private bool _isFifteenDollarPrice;
        private DialogResult _dialogResult;
        private bool _isHugeAlbum;

        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor reads the main dispatcher from applicationContext before the body
        /// runs, so applicationContext must not be null.
        /// </summary>
        public BuyTracksUnlimitedInfoBaseViewModel(IApplicationContext applicationContext) :
            base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;

            // The commands are created once here, so bindings made at any time see the same
            // instances.
            CloseCommand = new DelegateCommand(CloseCommandExecute);
            OneDayPaymentCommand = new DelegateCommand(OneDayPaymentCommandExecute);
            ForeverPaymentCommand = new DelegateCommand(ForeverPaymentCommandExecute);

            EnterKeyFormRequestCommand = new DelegateCommand(EnterKeyFormRequestExecute);
        }

        #endregion

        #region Events
        public event EventHandler CloseRequested;
        public event EventHandler OneDayPaymentRequested;
        public event EventHandler SingleTimePaymentRequested;
        #endregion

        #region IBuyTracksUnlimitedInfo Members

        #region Properties

        public ICommand CloseCommand { get; private set; }

        public ICommand OneDayPaymentCommand { get; private set; }

        public ICommand ForeverPaymentCommand { get; private set; }

        public ICommand EnterKeyFormRequestCommand { get; private set; }

        public string FirstLine
        {
            get { return _firstLine; }
            protected set
            {
                // Assigning the same text returns early and raises no notification.
                if (_firstLine == value) return;
                _firstLine = value;
                NotifyPropertyChanged("FirstLine");
            }
        }

        public string SecondLine
        {
            get { return _secondLine; }
            protected set
            {
                if (_secondLine == value) return;
                _secondLine = value;
                NotifyPropertyChanged("SecondLine");
            }
        }

        
        /// <summary>
        /// Every change raises PropertyChanged, and the handler that ShowModalDialog installs
        /// closes the window on it, so setting Result is how the view model ends the dialog.
        /// </summary>
        public DialogResult Result
        {
            get { return _dialogResult; }
            private set
            {
                if (_dialogResult == value) return;
                _dialogResult = value;
                NotifyPropertyChanged("Result");
            }
        }

        public bool IsHugeAlbum
        {
            get { return _isHugeAlbum; }
            protected set
            {
                if (_isHugeAlbum == value) return;
                _isHugeAlbum = value;
                NotifyPropertyChanged("IsHugeAlbum");
            }
        }

        /// <summary>
        /// Has no change notification, so readers must query it after the dialog returns rather
        /// than bind to it.
        /// </summary>
        public bool IsTimerExpired { get; protected set; }

        #endregion

        #region Methods

        /// <summary>
        /// Shows the modal dialog and returns its result.
        /// </summary>
        /// <param name="dialogView">The dialog view.</param>
        /// <returns></returns>
        public DialogResult ShowModalDialog(Window dialogView)
        {
            try
            {
                // The lambda captures this particular window, so a change of Result closes exactly
                // the dialog being shown.
                PropertyChanged += (s, e) => OnDialogPropertyChanged(dialogView, e);
                dialogView.DataContext = this;
                dialogView.Owner = Application.Current.MainWindow;
                // Blocks until the window closes. If the user closes it directly instead of
                // through a command, Result keeps its earlier value, which is None on a fresh
                // instance.
                dialogView.ShowDialog();
            }
            finally
            {
                // Runs in finally so the view's bindings are detached even if showing the dialog
                // throws.
                dialogView.DataContext = null;
            }

            return Result;
        }

        #endregion

        #region helpers
        private static void OnDialogPropertyChanged(Window dialogView, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Result")
            {
                dialogView.Close();
            }
        }
        /// <summary>
        /// Protected so derived classes can end the dialog with the Close result from their own
        /// logic.
        /// </summary>
        protected void CloseCommandExecute()
        {
            Result = DialogResult.Close;
        }

        private void OneDayPaymentCommandExecute()
        {
            Result = DialogResult.OneDayPayment;
        }

        private void ForeverPaymentCommandExecute()
        {
            Result = DialogResult.ForeverPayment;
        }

        private void EnterKeyFormRequestExecute()
        {
            Result = DialogResult.EnterKeyFormRequested;
        }
        #endregion
        #endregion

        #region ModalDialogResult Enum
        /// <summary>
        /// None is the default value, so it is what ShowModalDialog returns when no command was
        /// executed.
        /// </summary>
        public enum DialogResult
        {
            /// <summary>
            /// Result is None
            /// </summary>
            None,

            /// <summary>
            /// Close view
            /// </summary>
            Close,

            /// <summary>
            /// Carry out one day payment
            /// </summary>
            OneDayPayment,

            /// <summary>
            /// Carry out ForeverPayment
            /// </summary>
            ForeverPayment,
            
            EnterKeyFormRequested
        }
        #endregion
    }
}
