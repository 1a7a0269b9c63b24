using System.Windows;
using System.Windows.Media;

namespace VALMEBEX.Miscellaneous.Win.CustomControls
{
    /// <summary>
    /// A borderless, transparent window whose visible shape is drawn by its content.
    /// </summary>
    public class NonRectWindow : Window
    {
        public NonRectWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
        }
    }
}
