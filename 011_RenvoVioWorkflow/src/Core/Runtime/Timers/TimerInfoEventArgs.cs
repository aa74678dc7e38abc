/*
 * Event payload carrying the runtime id, which must be set, and a timer category.
 */
using System;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal sealed class TimerInfoEventArgs : EventArgs
    {
        public required string RuntimeId { get; init; }
        public TimerCategory TimerCategory { get; init; }
    }
}
