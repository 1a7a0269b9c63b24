/*
 * Tab views share a settable display name and a settable active flag.
 */
namespace VALMEBEX.Player.UI.ViewModels.Abstract
{
    public interface ITabViewModel
    {
        bool IsActive { get; set; }
        string Name { get; set; }

    }
}
