/*
 * Album panel code-behind that only builds the controls declared in its markup.
 */
using System.Windows.Controls;

namespace VALMEBEX.Player.UI.Views
{
	public partial class AlbumView : UserControl
	{
		public AlbumView()
		{
			InitializeComponent();
		}
	}
}
