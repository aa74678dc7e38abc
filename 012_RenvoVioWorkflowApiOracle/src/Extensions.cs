/*
 * Registers the Oracle provider factory as a singleton, so the host resolves it through
 * IProviderFactory.
 */
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Oracle;

namespace RenvoVio.Workflow.Api.Oracle
{
    public static class Extensions
    {
        public static IServiceCollection AddWorkflowApiOracle(this IServiceCollection services)
        {
            services.AddSingleton<IProviderFactory, OracleProviderFactory>();
            return services;
        }
    }
}
