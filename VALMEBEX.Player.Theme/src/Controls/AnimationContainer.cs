using System.Windows.Controls;

namespace VALMEBEX.Player.Theme.Controls
{
    /// <summary>
    /// Holds the busy animation shown over a list while it loads.
    /// </summary>
    public class AnimationContainer : ContentControl
    {
    }
}
