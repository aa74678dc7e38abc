/*
 * Builds workflow tenants by pairing a workflow runtime with a data provider from the same
 * provider factory. The options-based Create resolves the factory, creates a data provider and a
 * workflow persistence provider, and builds and configures a WorkflowRuntime. It may then run
 * migrations, and it wraps the result with Registry lifecycle ownership. The second Create wraps
 * an existing runtime. It finds the factory by that runtime's own persistence provider id, so that
 * id must name a factory the registry knows.
 */
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.Api.Services;

internal class TenantFactory : IWorkflowTenantFactory
{
    private readonly IProviderFactoryRegistry _providerFactoryRegistry;
    private readonly LicenseProvider _licenseProvider;

    public TenantFactory(IProviderFactoryRegistry providerFactoryRegistry, LicenseProvider licenseProvider)
    {
        _providerFactoryRegistry = providerFactoryRegistry;
        _licenseProvider = licenseProvider;
    }

    public IWorkflowTenant Create(WorkflowTenantCreationOptions options)
    {
        // A null PersistenceProviderId is passed through, and in ProviderFactoryRegistry that
        // selects the default factory.
        var provider = _providerFactoryRegistry.Get(options.PersistenceProviderId);
        var dataProvider = provider.CreateDataProvider(options.ConnectionString, options.DataProviderCreationOptions);

        // WriteToHistory is the negation of the disable flag:
        // DisableWritingProcessTransitionHistory = false gives WriteToHistory = true.
        var workflowProvider = provider.CreateWorkflowProvider(new PersistenceProviderOptions(options.ConnectionString)
        {
            SchemaName = options.DataProviderCreationOptions.DatabaseSchema,
            GlobalCommandTimeout = options.DataProviderCreationOptions.CommandTimeout,
            WriteSubProcessToRoot = options.WorkflowProviderCreationOptions.WriteSubprocessTransitionHistoryToRootProcess,
            WriteToHistory = !options.WorkflowProviderCreationOptions.DisableWritingProcessTransitionHistory
        });

        // The same workflowProvider instance feeds both delegates, so the persistence provider and
        // the builder share it.
        var runtime = new WorkflowRuntime(options.WorkflowRuntimeCreationOptions.RuntimeId)
            .WithPersistenceProvider(
                options.WorkflowRuntimeCreationOptions.PersistenceProviderFactory.Invoke(workflowProvider))
            .WithBuilder(options.WorkflowRuntimeCreationOptions.WorkflowBuilderFactory.Invoke(workflowProvider));

        // Runs after the persistence provider and builder are attached and before the migration
        // check, which reads runtime.PersistenceProvider as this delegate leaves it.
        options.WorkflowRuntimeCreationOptions.ConfigureWorkflowRuntime.Invoke(runtime);

        // Migrations are skipped when the runtime's provider id is "Mongo" or when
        // DisableMigrationsExecution is set.
        if (runtime.PersistenceProvider.Id != "Mongo"
            && !options.WorkflowRuntimeCreationOptions.DisableMigrationsExecution)
        {
            runtime.RunMigrations();
        }

        return new WorkflowTenant(
            options.TenantIds,
            runtime,
            dataProvider,
            options.WorkflowRuntimeCreationOptions.DisableRuntimeAutoStart,
            options.WorkflowRuntimeCreationOptions.IgnoreNotCompiledGlobalActionsOnStart,
            WorkflowTenantLifecycleOwnership.Registry);
    }

    public IWorkflowTenant Create(
        IEnumerable<string> ids,
        WorkflowRuntime runtime,
        DataProviderCreationOptions dataProviderOptions,
        WorkflowTenantLifecycleOwnership lifecycleOwnership = WorkflowTenantLifecycleOwnership.Registry)
    {
        // Uses the runtime's provider id and connection string, so the data provider targets the
        // same store as the runtime.
        var dataProviderFactory = _providerFactoryRegistry.Get(runtime.PersistenceProvider.Id);
        var dataProvider = dataProviderFactory.CreateDataProvider(runtime.PersistenceProvider.ConnectionString,
            dataProviderOptions);

        return new WorkflowTenant(ids, runtime, dataProvider, lifecycleOwnership);
    }
}
