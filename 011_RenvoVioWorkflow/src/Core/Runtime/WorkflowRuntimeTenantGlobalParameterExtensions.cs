/*
 * Extension that builds a TenantGlobalParameterApi for one tenant over the runtime's persistence
 * provider. It throws ArgumentNullException for a null runtime and passes tenantId through as
 * given.
 */
using System;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime
{
    public static class WorkflowRuntimeTenantGlobalParameterExtensions
    {
        public static TenantGlobalParameterApi GetTenantGlobalParameterApi(this WorkflowRuntime runtime, string tenantId)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            return new TenantGlobalParameterApi(runtime.PersistenceProvider, tenantId);
        }
    }
}
