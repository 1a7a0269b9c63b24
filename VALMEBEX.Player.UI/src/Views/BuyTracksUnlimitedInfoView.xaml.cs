/*
 * Unlimited-tracks info window whose code-behind only loads its markup and lets the window be
 * dragged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class BuyTracksUnlimitedInfoView : Window
	{
		public BuyTracksUnlimitedInfoView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Wired to the root grid's left-button press, which DragMove requires.
		/// </summary>
		private void OnLayoutRootMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}
	}
}
