/*
 * Lists, updates and deletes workflow schemes in SQL Server through the runtime's persistence
 * provider. Each method opens its own connection and disposes it when it returns. ListAsync runs
 * the page query and then the count query on that one connection. UpdateAsync loads the stored row
 * by code, applies the incoming values, writes the row, and then replaces the scheme's tags; an
 * unknown code yields a failed result and writes nothing.
 */
using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MSSQL;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository.SqlProviders;

internal class MssqlSchemeProvider : SqlSchemeProvider
{
    public MssqlSchemeProvider(DataContext context) : base(context)
    {
    }

    public override string Table => SchemeProvider.ObjectName;

    public override async Task<Result<Schemes.ListResult>> ListAsync(
        QueryBuilder<Schemes.Column> query,
        QueryBuilder<Schemes.Column> countQuery)
    {
        await using var connection = Provider.OpenConnection();

        var schemes = await SchemeProvider.SelectAsync(connection, query.ToString(), query.Parameters.ToSqlParameters());

        // The cast works only if the scalar is a boxed int, as SQL Server returns for COUNT; any
        // other type throws InvalidCastException.
        var count = (int)await SchemeProvider.ExecuteCommandScalarAsync(connection, countQuery.ToString(),
            countQuery.Parameters.ToSqlParameters());

        return Result.Success(new Schemes.ListResult(schemes.Select(s => s.ToModel()).ToList(), count),
            $"List of {count} workflow schemes");
    }

    public override async Task<Result> UpdateAsync(Schemes.WorkflowScheme scheme)
    {
        await using var connection = Provider.OpenConnection();

        // The code is bound as a parameter named "code" and compared with the bracket-quoted Code
        // column.
        var schemes = await SchemeProvider.SelectAsync(
            connection,
            $"SELECT * FROM {SchemeProvider.ObjectName} WHERE [Code] = @code",
            new SqlParameter("code", scheme.Code));

        var entity = schemes.FirstOrDefault();

        if (entity is null)
        {
            return Result.Fail($"Scheme with code '{scheme.Code}' wasn't found");
        }

        // No transaction is passed, so the row update and the tag write below run as separate
        // statements.
        await SchemeProvider.UpdateAsync(
            connection,
            entity.Update(scheme),
            transaction: null
        );

        // The tenant comes from the stored row, not from the incoming scheme.
        await Provider.WorkflowScheme.SetSchemeTagsAsync(
            connection,
            scheme.Code,
            entity.TenantId,
            scheme.Tags,
            Context.Runtime.Builder
        );

        return Result.Empty($"Scheme '{scheme.Code}' updated");
    }

    public override async Task<Result> DeleteAsync(string schemeCode)
    {
        await using var connection = Provider.OpenConnection();

        // The returned message does not depend on whether any row matched the code.
        await SchemeProvider.DeleteAsync(
            connection,
            schemeCode
        );

        return Result.Empty($"Scheme '{schemeCode}' deleted");
    }

    /// <summary>
    /// Assumes the runtime was set up with the SQL Server provider; any other provider makes this
    /// cast throw InvalidCastException.
    /// </summary>
    private MSSQLProvider Provider => (MSSQLProvider)Context.Runtime.PersistenceProvider;

    private DbObject<WorkflowSchemeExEntity> SchemeProvider => Provider.WorkflowSchemeEx();
}
