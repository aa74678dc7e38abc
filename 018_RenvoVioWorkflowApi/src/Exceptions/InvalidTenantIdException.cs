/*
 * ArgumentException for a malformed tenant ID, whose message states the rule: empty for
 * single-tenant mode, otherwise 1 to 128 characters.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class InvalidTenantIdException : ArgumentException
{
    public InvalidTenantIdException(string tenantId)
        : base($"Invalid tenant id '{tenantId}' format. " +
               "Tenant id must be empty for single-tenant mode or 1 to 128 characters long.", 
            nameof(tenantId))
    {
    }
}
