/*
 * Holds the persistence provider factories keyed by their provider id and resolves one by id. The
 * constructor reads the injected sequence once, requires it to be non-empty with unique ids, and
 * only then builds the lookup. Get falls back to GetDefault for a null id and throws
 * ProviderFactoryNotFoundException for an id that is not registered.
 */
using System.Collections.Concurrent;
using RenvoVio.Workflow.Api.Exceptions;

namespace RenvoVio.Workflow.Api.Services;

internal class ProviderFactoryRegistry : IProviderFactoryRegistry
{
    private readonly ConcurrentDictionary<string, IProviderFactory> _factories;

    public ProviderFactoryRegistry(IEnumerable<IProviderFactory> factories)
    {
        // Materialized once so that both checks and the dictionary see the same items.
        var list = factories.ToList();

        EnsureAtLeastOneDataProvider(list);
        // Runs before ToDictionary, which would otherwise throw a generic ArgumentException on the
        // first clash without listing every duplicated id.
        EnsureNoDuplicateProviderIds(list);

        _factories = new ConcurrentDictionary<string, IProviderFactory>(
            list.ToDictionary(
                x => x.PersistenceProviderId));
    }

    public IProviderFactory Get(string? providerId)
    {
        if (providerId == null)
        {
            return GetDefault();
        }

        if (!_factories.TryGetValue(providerId, out var provider))
        {
            throw new ProviderFactoryNotFoundException(providerId);
        }

        return provider;
    }

    public IProviderFactory GetDefault()
    {
        // The constructor guarantees at least one entry, so First cannot fail here. The result is
        // whichever value the dictionary enumerates first.
        return _factories.Values.First();
    }

    private static void EnsureAtLeastOneDataProvider(IEnumerable<IProviderFactory> factories)
    {
        if (!factories.Any())
        {
            throw new UnableToFindServiceException(
                "Workflow Api Database Provider",
                "AddWorkflowApiMongo | AddWorkflowApiMssql | AddWorkflowApiMySql | AddWorkflowApiOracle | AddWorkflowApiPostgres | AddWorkflowApiSqlite");
        }
    }

    private static void EnsureNoDuplicateProviderIds(IEnumerable<IProviderFactory> factories)
    {
        var duplicatedIds = factories.GroupBy(f => f.PersistenceProviderId)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
        if (duplicatedIds.Length > 0)
        {
            throw new ProviderFactoryDuplicateProviderIdException(duplicatedIds);
        }
    }
}
