/*
 * Invite window that drags on a left press and copies its link text to the clipboard.
 */
using System.Windows;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class InviteFriendView : Window
	{
		public InviteFriendView()
		{
			InitializeComponent();
		}

		private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void OnCopyLinkClicked(object sender, RoutedEventArgs e)
		{
			// Copy takes only the selection, hence SelectAll first.
			tbLink.SelectAll();
			tbLink.Copy();
		}
	}
}
