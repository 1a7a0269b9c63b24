/*
 * Declares work that is run with a CancellationToken supplied by the caller.
 */
namespace VALMEBEX.Player.Logic.Threading.AsyncTasks
{
    using System.Threading;
    
    public interface ICancellableTask
    {
        void Execute(CancellationToken cancellationToken);
    }
}
