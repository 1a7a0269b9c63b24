/*
 * Code-behind for the settings, shown in a popup window (SaveSettingsView) that closes itself
 * when it loses focus and returns activation to the main window. Clicking the change-path link
 * sets a flag that suppresses this auto-close, and the window's next activation clears the flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VALMEBEX.Player.UI.Views
{
    public partial class SettingsView
    {
        private bool _isClosing;
        private Window _window;

        #region Properties

        public bool HasDialogOpened { get; private set; }

        #endregion
        
        #region Constructors

        public SettingsView()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            HasDialogOpened = false;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The window that hosts this view becomes the popup.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            var style = TryFindResource("PopupWindowStyle");
            _window.Style = (Style)style;

            _window.ShowInTaskbar = false;
            _window.Deactivated += NonRectWindow_Deactivated;
            _window.Activated += NonRectWindow_Activated;
            _window.Closing += NonRectWindow_Closing;
        }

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
                _window.Close();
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
