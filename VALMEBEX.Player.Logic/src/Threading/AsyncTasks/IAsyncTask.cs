/*
 * Declares a background job with Execute and Cancel and an IsWorking flag. It reports its outcome
 * through the Completed, Cancelled or ErrorOccurred events.
 */
namespace VALMEBEX.Player.Logic.Threading.AsyncTasks
{
    using System;

    using VALMEBEX.Player.PluginCommons;

    public interface IAsyncTask
    {
        event EventHandler Completed;
        event EventHandler Cancelled;
        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
        bool IsWorking { get; }

        void Execute();
        void Cancel();
    }
}
