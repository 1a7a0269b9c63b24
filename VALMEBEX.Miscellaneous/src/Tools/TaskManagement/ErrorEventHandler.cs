/*
 * Event signature for reporting an exception raised by the sender.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public delegate void ErrorEventHandler(object sender, System.Exception exception);
}
