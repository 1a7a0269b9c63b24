/*
 * Window that only hosts the settings view declared in its markup.
 */
using System.Windows;

namespace VALMEBEX.Player.UI.Views
{
	public partial class SaveSettingsView : Window
	{
		public SaveSettingsView()
		{
			InitializeComponent();
		}
	}
}
