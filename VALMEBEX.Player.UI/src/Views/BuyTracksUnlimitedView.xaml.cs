/*
 * Unlimited-tracks purchase window: the code-behind loads the markup, drags it by its root grid
 * and closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class BuyTracksUnlimitedView : Window
	{
		public BuyTracksUnlimitedView()
		{
			InitializeComponent();
		}

		private void OnLayoutRootMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		/// <summary>
		/// The close button's Click handler ends the window.
		/// </summary>
		private void OnCloseFormButtonClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
