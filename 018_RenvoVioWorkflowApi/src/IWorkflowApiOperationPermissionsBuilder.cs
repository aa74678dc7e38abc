/*
 * Extends the permissions builder with fluent Allow and Deny calls over targets; each takes an
 * array or any sequence and returns the builder for chaining.
 */
namespace RenvoVio.Workflow.Api;

public interface IWorkflowApiOperationPermissionsBuilder : IWorkflowApiPermissionsBuilder
{
    IWorkflowApiOperationPermissionsBuilder Allow(params string[] targets);
    
    IWorkflowApiOperationPermissionsBuilder Allow(IEnumerable<string> targets);

    IWorkflowApiOperationPermissionsBuilder Deny(params string[] targets);
    
    IWorkflowApiOperationPermissionsBuilder Deny(IEnumerable<string> targets);
}
