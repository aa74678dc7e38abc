using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.Workflow.Api.Mongo;

internal class MongoProviderFactory : IProviderFactory
{
    /// <summary>
    /// The id of the engine's MongoDB provider, so a tenant built on an existing runtime finds this
    /// factory.
    /// </summary>
    public string PersistenceProviderId => "Mongo";

    /// <summary>
    /// The database schema option names the database when the connection string does not.
    /// </summary>
    public IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options)
    {
        return new MongoDataProvider(new MongoConfiguration(connectionString, options.DatabaseSchema));
    }

    public IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options)
    {
        return new MongoDBProvider(options);
    }
}
