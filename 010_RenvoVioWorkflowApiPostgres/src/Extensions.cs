/*
 * Registers a PostgreSQL provider factory so that code resolving IProviderFactory can build
 * Postgres data and workflow providers. For data access, the caller's creation options are copied
 * into SqlOptions, which are paired with a Postgres builder. Persistence options go straight to
 * the workflow provider.
 */
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.DataEngine.Postgres;
using RenvoVio.DataEngine.Sql;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Sql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.PostgreSQL;

namespace RenvoVio.Workflow.Api.Postgres;

public static class Extensions
{
    public static IServiceCollection AddWorkflowApiPostgres(this IServiceCollection services)
    {
        // A singleton is enough here because the factory keeps no state between calls.
        services.AddSingleton<IProviderFactory, PostgresProviderFactory>();
        return services;
    }
}

internal class PostgresProviderFactory : IProviderFactory
{
    public string PersistenceProviderId => "Postgres";
    public IDataProvider CreateDataProvider(string connectionString, DataProviderCreationOptions options)
    {
        // Only these four settings are carried over, so any other SqlOptions members keep their
        // default values.
        var sqlOptions = new SqlOptions
        {
            DatabaseSchema = options.DatabaseSchema,
            CommandTimeout = options.CommandTimeout,
            ExceptionHandler = options.ExceptionHandler,
            LogQueryAction = options.LogQueryAction
        };
        var dataProvider = new SqlDataProvider(new SqlConfiguration(new PostgresProviderBuilder(connectionString, false), sqlOptions));
        return dataProvider;
    }

    public IWorkflowProvider CreateWorkflowProvider(PersistenceProviderOptions options)
    {
        return new PostgreSQLProvider(options);
    }
}
