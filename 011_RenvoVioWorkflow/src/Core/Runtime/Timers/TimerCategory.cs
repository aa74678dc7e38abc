namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    /// <summary>
    /// Timer is 0, the process timers. AliveTimer sends the runtime's alive signal and
    /// ServiceTimer runs the multi-server service work.
    /// </summary>
    public enum TimerCategory
    {
        Timer,
        AliveTimer,
        ServiceTimer
    }
}
