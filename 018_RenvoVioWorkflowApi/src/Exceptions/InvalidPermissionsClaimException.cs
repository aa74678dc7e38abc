/*
 * Carries a caller-supplied message about a malformed permissions claim.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class InvalidPermissionsClaimException : InvalidOperationException
{
    public InvalidPermissionsClaimException(string message) : base(message)
    {
    }
}
