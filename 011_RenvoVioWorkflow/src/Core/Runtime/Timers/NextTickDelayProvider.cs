using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    /// <summary>
    /// Delay before the next tick. A null delay leaves the timer stopped.
    /// </summary>
    internal delegate Task<TimeSpan?> NextTickDelayProvider(CancellationToken cancellationToken);
}
