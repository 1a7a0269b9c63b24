/*
 * Album-download purchase window whose code-behind only builds its markup and lets a left press
 * drag it.
 */
using System.Windows;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class BuyAlbumDownloadView : Window
	{
		public BuyAlbumDownloadView()
		{
			InitializeComponent();
		}

		private void LayoutRoot_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}
	}
}
