/*
 * Lists, updates and deletes workflow schemes in Oracle through the runtime's persistence
 * provider. Each method opens its own connection, which is disposed when the method ends.
 * ListAsync runs the page query and the count query on that connection. UpdateAsync looks up the
 * row by code, stores the merged entity, and then replaces tags for that code and the row's
 * tenant; an unknown code yields a failed result before anything is written.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Api;
using RenvoVio.WorkflowServer.Data.QueryBuilder;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Oracle;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository.SqlProviders;

internal class OracleSchemeProvider : SqlSchemeProvider
{
    public OracleSchemeProvider(DataContext context) : base(context)
    {
    }

    public override string Table => SchemeProvider.ObjectName;

    public override async Task<Result<Schemes.ListResult>> ListAsync(
        QueryBuilder<Schemes.Column> query,
        QueryBuilder<Schemes.Column> countQuery)
    {
        await using var connection = Provider.OpenConnection();

        var schemes = await SchemeProvider.SelectAsync(connection, query.ToString(), query.Parameters.ToOracleParameter());

        // The scalar must be a boxed decimal, since Oracle numbers arrive that way, or the cast
        // throws; Convert.ToInt32 rounds it and throws OverflowException outside the int range.
        var count = (decimal)await SchemeProvider.ExecuteCommandScalarAsync(connection, countQuery.ToString(),
            countQuery.Parameters.ToOracleParameter());

        return Result.Success(
            new Schemes.ListResult(schemes.Select(s => s.ToModel()).ToList(), Convert.ToInt32(count)),
            $"List of {count} workflow schemes");
    }

    public override async Task<Result> UpdateAsync(Schemes.WorkflowScheme scheme)
    {
        await using var connection = Provider.OpenConnection();

        // Oracle marks bind variables with a colon, so the value is bound through the parameter
        // named "code"; Code is written unquoted here.
        var schemes = await SchemeProvider.SelectAsync(
            connection,
            $"SELECT * FROM {SchemeProvider.ObjectName} WHERE Code = :code",
            new OracleParameter("code", scheme.Code));

        var entity = schemes.FirstOrDefault();

        if (entity is null)
        {
            return Result.Fail($"Scheme with code '{scheme.Code}' wasn't found");
        }

        // With no transaction, the update and the tag write below commit separately.
        await SchemeProvider.UpdateAsync(
            connection,
            entity.Update(scheme),
            transaction: null
        );

        // The tenant is taken from the loaded row rather than from the request.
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

        // The success message is returned whatever number of rows the delete removed.
        await SchemeProvider.DeleteAsync(
            connection,
            schemeCode
        );

        return Result.Empty($"Scheme '{schemeCode}' deleted");
    }

    /// <summary>
    /// The cast throws InvalidCastException if the runtime is configured with a different
    /// persistence provider.
    /// </summary>
    private OracleProvider Provider => (OracleProvider)Context.Runtime.PersistenceProvider;

    private DbObject<WorkflowSchemeExEntity> SchemeProvider => Provider.WorkflowSchemeEx();
}
