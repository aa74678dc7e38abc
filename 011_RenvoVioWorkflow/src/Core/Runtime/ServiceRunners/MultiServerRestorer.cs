/*
 * Multi-server restorer that hands the owning runtime and cancellation token to RestorerBase, with
 * the second base-constructor argument fixed at true.
 */
using System.Threading;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    public partial class MultiServerRestorer : RestorerBase
    {
        public MultiServerRestorer(WorkflowRuntime runtimeOwner, CancellationToken token) : base(runtimeOwner, true, token)
        {
        }
    }
}
