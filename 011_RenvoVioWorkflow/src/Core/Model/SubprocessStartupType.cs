/*
 * Where a subprocess starts: on the same thread, on another thread, or in the timer queue.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum SubprocessStartupType
    {
        SameThread,
        AnotherThread,
        TimerQueue
    }
}
