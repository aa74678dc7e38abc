/*
 * Holds the three required settings of a timer: its category, tick callback and next-delay
 * provider.
 */
namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal sealed class WorkflowTimerCreationOptions
    {
        public required TimerCategory TimerCategory { get; init; }
        public required TickExecutionCallback TickExecutionCallback { get; init; }
        public required NextTickDelayProvider NextTickDelayProvider { get; init; }
    }
}
