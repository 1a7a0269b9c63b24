/*
 * A unit of work that a manager runs with Execute and can stop with Cancel.
 */
namespace VALMEBEX.Miscellaneous.Tools.TaskManagement
{
    public interface ITask
    {
        void Execute();
        void Cancel();
    }
}
