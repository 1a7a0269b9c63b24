using System.Windows;

namespace VALMEBEX.Player.UI
{
    /// <summary>
    /// The main window: the web search tab with the genres over its results, and the history tab.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
