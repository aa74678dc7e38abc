/*
 * Adapts the base restorer for single-server runs by passing false to the base and building
 * per-process restore actions with a null second argument.
 */
using System;
using System.Threading;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    public class SingleServerRestorer : RestorerBase
    {
        public SingleServerRestorer(WorkflowRuntime runtimeOwner, CancellationToken token) : base(runtimeOwner, false, token)
        {
        }
        
        public Func<System.Threading.Tasks.Task> GetRestorerAsyncAction(Guid processId) =>
            GetRestorerAsyncAction(processId, null);
    }
}
