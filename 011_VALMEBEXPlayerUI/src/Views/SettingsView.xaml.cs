/*
 * Code-behind for a popup settings window that closes itself when it loses focus and returns
 * activation to the main window. Clicking the change-path link sets a flag that suppresses this
 * auto-close, and the window's next activation clears the flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VALMEBEX.Miscellaneous.Win.CustomControls;

namespace VALMEBEX.Player.UI.Views
{
    public partial class SettingsView
    {
        private bool _isClosing;

        #region Properties

        public bool HasDialogOpened { get; private set; }

        #endregion
        
        #region Constructors

        public SettingsView()
        {
            InitializeComponent();

            var style = TryFindResource("PopupWindowStyle");
            Style = (Style)style;

            ShowInTaskbar = false;
            HasDialogOpened = false;
        }

        #endregion

        #region Private methods

        private void btnChangePath_Click(object sender, RoutedEventArgs e)
        {
            HasDialogOpened = true;
        }

        #endregion

        private void NonRectWindow_Deactivated(object sender, EventArgs e)
        {
            if (!HasDialogOpened && !_isClosing)
            {
                Application.Current.MainWindow.Activate();
                Close();
            }
        }

        private void NonRectWindow_Activated(object sender, EventArgs e)
        {
            // Once this window is active again, the next deactivation closes it again.
            HasDialogOpened = false;
        }

        private void NonRectWindow_Closing(object sender, CancelEventArgs e)
        {
            // This is set before activating the main window, because that activation deactivates
            // this window and Deactivated must not call Close again.
            _isClosing = true;
            Application.Current.MainWindow.Activate();
        }
    }
}
