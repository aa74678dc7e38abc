/*
 * Holds a fixed array of tenant creation options, copied from the given sequence at construction,
 * so later changes to the source have no effect. Options is virtual so it can be overridden.
 */
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Api.Options;

namespace RenvoVio.Workflow.Api.Services
{
    internal class WorkflowTenantCreationOptionsProvider
    {
        public WorkflowTenantCreationOptionsProvider(params WorkflowTenantCreationOptions[] options): this((IEnumerable<WorkflowTenantCreationOptions>)options)
        {
        }
        public WorkflowTenantCreationOptionsProvider(IEnumerable<WorkflowTenantCreationOptions> options)
        {
            Options = options.ToArray();
        }
        public virtual WorkflowTenantCreationOptions[] Options { get; }
    }
}
