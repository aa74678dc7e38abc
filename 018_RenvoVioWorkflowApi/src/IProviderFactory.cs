/*
 * Creates data and workflow providers for one persistence backend, identified by
 * PersistenceProviderId, from a connection string or from options.
 */
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Api;

public interface IProviderFactory
{
    string PersistenceProviderId { get; }
    
    IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options);
    
    IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options);
}
