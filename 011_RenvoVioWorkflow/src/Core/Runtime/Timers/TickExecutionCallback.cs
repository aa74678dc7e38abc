using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    /// <summary>
    /// Work of one timer tick. Returning false stops the timer loop until the next restart.
    /// </summary>
    internal delegate Task<bool> TickExecutionCallback(CancellationToken cancellationToken);
}
