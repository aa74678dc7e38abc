/*
 * Lists, updates and deletes workflow schemes in MySQL through the runtime's persistence provider.
 * Each method opens its own connection and disposes it at the end. ListAsync runs the page query
 * and the count query on that connection and narrows the count to int. UpdateAsync loads the row
 * by code, writes the updated entity, then replaces tags for that code and the row's tenant; a
 * missing code gives a failed result and writes nothing.
 */
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository.SqlProviders;

internal class MysqlSchemeProvider : SqlSchemeProvider
{
    public MysqlSchemeProvider(DataContext context) : base(context)
    {
    }

    /// <summary>
    /// This provider reports DbTableName as its table name.
    /// </summary>
    public override string Table => SchemeProvider.DbTableName;

    public override async Task<Result<Schemes.ListResult>> ListAsync(
        QueryBuilder<Schemes.Column> query,
        QueryBuilder<Schemes.Column> countQuery)
    {
        await using var connection = Provider.OpenConnection();

        var schemes = await SchemeProvider.SelectAsync(connection, query.ToString(),
            query.Parameters.ToMySqlParameter());

        // The scalar must be a boxed long or the cast throws; Convert.ToInt32 then throws
        // OverflowException above int.MaxValue.
        var count = (long)await SchemeProvider.ExecuteCommandScalarAsync(connection, countQuery.ToString(),
            countQuery.Parameters.ToMySqlParameter());

        return Result.Success(
            new Schemes.ListResult(schemes.Select(s => s.ToModel()).ToList(), Convert.ToInt32(count)),
            $"List of {count} workflow schemes");
    }

    public override async Task<Result> UpdateAsync(Schemes.WorkflowScheme scheme)
    {
        await using var connection = Provider.OpenConnection();

        // The backticks are MySQL identifier quoting, and @code is bound by the MySqlParameter
        // named "code".
        var schemes = await SchemeProvider.SelectAsync(
            connection,
            $"SELECT * FROM {SchemeProvider.DbTableName} WHERE `Code` = @code",
            new MySqlParameter("code", scheme.Code));

        var entity = schemes.FirstOrDefault();

        if (entity is null)
        {
            return Result.Fail($"Scheme with code '{scheme.Code}' wasn't found");
        }

        // No transaction is passed, so the row update and the tag replacement are not committed
        // together.
        await SchemeProvider.UpdateAsync(
            connection,
            entity.Update(scheme),
            transaction: null
        );

        // The tags are keyed by the scheme code and by the tenant read from the stored row.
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

        // The returned message is produced without checking how many rows were deleted.
        await SchemeProvider.DeleteAsync(
            connection,
            schemeCode
        );

        return Result.Empty($"Scheme '{schemeCode}' deleted");
    }

    /// <summary>
    /// The cast throws InvalidCastException unless the runtime's persistence provider is the MySQL
    /// one.
    /// </summary>
    private MySQLProvider Provider => (MySQLProvider)Context.Runtime.PersistenceProvider;

    private DbObject<WorkflowSchemeExEntity> SchemeProvider => Provider.WorkflowSchemeEx();
}
