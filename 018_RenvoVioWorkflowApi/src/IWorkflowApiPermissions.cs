/*
 * Entry point for permissions: creates a builder, or builds a claim from a raw value or from a
 * builder configuration.
 */
using System.Security.Claims;

namespace RenvoVio.Workflow.Api;

public interface IWorkflowApiPermissions
{
    IWorkflowApiPermissionsBuilder CreateBuilder();
    
    Claim BuildClaim(string value);
    
    Claim BuildClaim(Action<IWorkflowApiPermissionsBuilder> configure);
}
