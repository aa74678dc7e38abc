/*
 * Lists every duplicated persistence provider ID among the provider factories in one message,
 * joined with commas.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class ProviderFactoryDuplicateProviderIdException : InvalidOperationException
{
    public ProviderFactoryDuplicateProviderIdException(params string[] ids)
        : base("Found duplicate provider factory persistence provider IDs: " + string.Join(", ", ids))
    {
        
    }
}
