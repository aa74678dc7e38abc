/*
 * Thrown when no provider factory matches the requested persistence provider ID, which the message
 * quotes.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class ProviderFactoryNotFoundException : InvalidOperationException
{
    public ProviderFactoryNotFoundException(string providerId)
        : base($"Unable to find provider factory with persistence provider id '{providerId}'")
    {
    }
}
