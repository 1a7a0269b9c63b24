/*
 * Licence-key window whose code-behind only loads its markup and drags on a left press.
 */
using System.Windows;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class EnterKeyView : Window
	{
		public EnterKeyView()
		{
			InitializeComponent();
		}

		private void OnLayoutRootMouseDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}
	}
}
