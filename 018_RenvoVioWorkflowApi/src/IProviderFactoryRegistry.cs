/*
 * Looks up provider factories by persistence provider ID, or returns the default one.
 */
namespace RenvoVio.Workflow.Api;

public interface IProviderFactoryRegistry
{
    IProviderFactory Get(string providerId);

    IProviderFactory GetDefault();
}
