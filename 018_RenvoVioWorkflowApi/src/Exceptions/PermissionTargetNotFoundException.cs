/*
 * Names the missing permission target, or "unknown" when none or null is passed.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class PermissionTargetNotFoundException : InvalidOperationException
{
    public PermissionTargetNotFoundException(string target = null)
        : base($"Permission target '{target ?? "unknown"}' not found")
    {
        
    }
}
