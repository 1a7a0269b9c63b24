using System.Windows.Controls;

namespace VALMEBEX.Player.Theme.Controls
{
    /// <summary>
    /// The text box a licence key is typed into.
    /// </summary>
    public class LicenseKeyTextBox : TextBox
    {
    }
}
