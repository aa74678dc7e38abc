/*
 * Conditions on TEntity come either as ready filters or as predicates that ExpressionTranslator
 * turns into filters when Where is called. They pile up until ExecuteAsync, which builds one
 * DELETE against a fresh statement each call, so the same builder can run again.
 */
using System.Linq.Expressions;
using RenvoVio.DataEngine.Queries.Filters;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries;

/// <summary>
/// A DELETE on TEntity; without conditions it deletes every row.
/// </summary>
public class DeleteConstructor<TEntity> where TEntity : class
{
    private readonly List<IFilter> _filters = [];

    public DeleteConstructor<TEntity> Where(IFilter filter)
    {
        _filters.Add(filter);
        return this;
    }

    public DeleteConstructor<TEntity> Where(Expression<Predicate<TEntity>> predicate)
    {
        _filters.Add(ExpressionTranslator.Translate(predicate));
        return this;
    }

    /// <summary>
    /// The context is checked for writing before any SQL is built, and the result is the row count
    /// from SqlExecutor.ExecuteAsync.
    /// </summary>
    public Task<int> ExecuteAsync()
    {
        var statement = new SqlStatement<TEntity>();
        SqlExecutor.EnsureWritable(statement.Context);
        var sql = "DELETE FROM " + statement.Table + statement.Where(_filters);
        return SqlExecutor.ExecuteAsync(statement.Context, sql, statement.Parameters);
    }
}
