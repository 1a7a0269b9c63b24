/*
 * Window shown while a track's share link is fetched.
 */
using System.Windows;

namespace VALMEBEX.Player.UI.Views
{
    public partial class ShareTracksView : Window
    {
        public ShareTracksView()
        {
            InitializeComponent();
        }
    }
}
