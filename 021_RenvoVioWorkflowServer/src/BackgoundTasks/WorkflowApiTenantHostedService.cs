using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Api.Options;

namespace RenvoVio.WorkflowServer.BackgoundTasks
{
    /// <summary>
    /// Registers the server's runtime as the Workflow API's default tenant. It is added after the
    /// API's own hosted service, which must have started the tenant registry first. The server
    /// starts and shuts the runtime down itself, so the tenant is owned externally.
    /// </summary>
    public class WorkflowApiTenantHostedService : IHostedService
    {
        private readonly WorkflowServerRuntime _wfServer;
        private readonly IWorkflowTenantFactory _tenantFactory;
        private readonly IWorkflowTenantRegistry _tenantRegistry;

        public WorkflowApiTenantHostedService(WorkflowServerRuntime runtime, IWorkflowTenantFactory tenantFactory, IWorkflowTenantRegistry tenantRegistry)
        {
            _wfServer = runtime;
            _tenantFactory = tenantFactory;
            _tenantRegistry = tenantRegistry;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var settings = _wfServer.ServerSettings;
            var tenant = _tenantFactory.Create(new[] { string.Empty }, _wfServer.WorkflowRuntime,
                new DataProviderCreationOptions { DatabaseSchema = settings.SchemaName, CommandTimeout = settings.GlobalCommandTimeout },
                WorkflowTenantLifecycleOwnership.External);
            return _tenantRegistry.RegisterTenantsAsync(tenant);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
