/*
 * Registers MssqlProviderFactory as the singleton IProviderFactory and returns the same collection
 * so registration calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace RenvoVio.Workflow.Api.Mssql
{
    public static class Extensions
    {
        public static IServiceCollection AddWorkflowApiMssql(this IServiceCollection services)
        {
            services.AddSingleton<IProviderFactory, MssqlProviderFactory>();
            return services;
        }
    }
}
