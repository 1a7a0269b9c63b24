/*
 * Contract for starting and cancelling a batch of work and for reporting its end through
 * completion, cancellation or error events.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public interface ITaskManager
    {
        void Start();
        void Cancel();
        bool IsStarted { get; }
        bool IsCancellation { get; }

        event System.EventHandler Completed;
        event System.EventHandler Cancelled;
        event ErrorEventHandler ErrorOccured;
    }
}
