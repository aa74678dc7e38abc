/*
 * Exposes the base class's restorer action factory as a public method, passing all four arguments
 * to the RestorerBase implementation unchanged.
 */
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    public partial class MultiServerRestorer
    {
        public Func<Task> GetRestorerAsyncAction(Guid processId, string runtimeId, bool isSelfRestore, Guid runtimeLock)
        {
            return base.GetRestorerAsyncAction(processId, runtimeId, isSelfRestore, runtimeLock);
        }
    }
}
