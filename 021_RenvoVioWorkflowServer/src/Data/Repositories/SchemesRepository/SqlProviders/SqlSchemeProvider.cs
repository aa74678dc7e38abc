/*
 * Defines the scheme operations that every database-specific provider implements, and picks the
 * implementation from the data context's provider type. Callers build the queries and pass them to
 * ListAsync, so only execution and result mapping differ per database.
 */
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository.SqlProviders;

internal abstract class SqlSchemeProvider
{
    public abstract string Table { get; }

    public abstract Task<Result<Schemes.ListResult>> ListAsync(
        QueryBuilder<Schemes.Column> query,
        QueryBuilder<Schemes.Column> countQuery);

    public abstract Task<Result> UpdateAsync(Schemes.WorkflowScheme scheme);

    public abstract Task<Result> DeleteAsync(string schemeCode);

    protected SqlSchemeProvider(DataContext context)
    {
        Context = context;
    }

    /// <summary>
    /// Each known ProviderType maps to its own subclass, and any other value throws
    /// ArgumentOutOfRangeException; this choice must agree with the runtime's persistence provider,
    /// which each subclass casts to its own type.
    /// </summary>
    public static SqlSchemeProvider Create(DataContext context) => context.ProviderType switch
    {
        ProviderType.Mssql => new MssqlSchemeProvider(context),
        ProviderType.Postgres => new PostgresSchemeProvider(context),
        ProviderType.Mysql => new MysqlSchemeProvider(context),
        ProviderType.Oracle => new OracleSchemeProvider(context),
        _ => throw new ArgumentOutOfRangeException(nameof(context.ProviderType), context.ProviderType, "Specified ProviderType is out of range")
    };

    protected DataContext Context { get; }
}
