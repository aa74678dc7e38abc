using Microsoft.Extensions.DependencyInjection;

namespace RenvoVio.Workflow.Api.Mysql
{
    /// <summary>
    /// Provides extension methods for registering MySQL-based services within an application's dependency injection (DI) container.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Registers all services required to use the Workflow API with a MySQL persistence provider.
        /// This includes a specialized <see cref="IProviderFactory"/> that configures data engines to handle
        /// MySQL-specific type mappings.
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection"/> used to register the framework's dependencies in the application container.</param>
        /// <returns>The same <see cref="IServiceCollection"/> instance, allowing for further fluent registration in the startup sequence.</returns>
        public static IServiceCollection AddWorkflowApiMysql(this IServiceCollection services)
        {
            // Singleton registration means one factory instance serves every data provider the API
            // creates, so the factory must hold no per-connection state.
            services.AddSingleton<IProviderFactory, MysqlProviderFactory>();
            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
