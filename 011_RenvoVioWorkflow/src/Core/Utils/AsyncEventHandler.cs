using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Utils
{
    /// <summary>
    /// Awaitable event handler; the token lets the raiser cancel the handler.
    /// </summary>
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs args, CancellationToken token);
}
