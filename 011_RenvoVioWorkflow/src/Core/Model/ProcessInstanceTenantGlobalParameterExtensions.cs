/*
 * Adds an extension that resolves the tenant-scoped global parameter API for a process instance by
 * asking the instance's runtime owner for the API bound to its tenant id.
 */
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System;

namespace RenvoVio.Workflow.Core.Model
{
    public static class ProcessInstanceTenantGlobalParameterExtensions
    {
        public static TenantGlobalParameterApi GetTenantGlobalParameterApi(this ProcessInstance processInstance)
        {
            if (processInstance == null)
            {
                throw new ArgumentNullException(nameof(processInstance));
            }

            return processInstance.RuntimeOwner.GetTenantGlobalParameterApi(processInstance.TenantId);
        }
    }
}
