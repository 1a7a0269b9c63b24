using System.Windows.Controls;

namespace VALMEBEX.Player.Theme.Controls
{
    /// <summary>
    /// The album panel's download button; drawn by the button style of the current theme.
    /// </summary>
    public class DownloadAlbumButton : Button
    {
    }
}
