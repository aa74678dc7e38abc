using Microsoft.Extensions.DependencyInjection;

namespace RenvoVio.Workflow.Api.Mongo;

public static class Extensions
{
    /// <summary>
    /// Registers the MongoDB back end of the Workflow API; the factory keeps no state, so one
    /// instance serves every tenant.
    /// </summary>
    public static IServiceCollection AddWorkflowApiMongo(this IServiceCollection services)
    {
        services.AddSingleton<IProviderFactory, MongoProviderFactory>();
        return services;
    }
}
