/*
 * Declares two ways to hand an action to the GUI thread: requesting it or invoking it.
 */
namespace VALMEBEX.Player.Logic.Threading
{
    using System;
    
    public interface IThreadDispatcher
    {
        void RequestGuiThreadAction(Action action);
        void InvokeGuiThreadAction(Action action);
    }
}
