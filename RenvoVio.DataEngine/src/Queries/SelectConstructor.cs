/*
 * Filters, sorts and page bounds are kept as plain lists and fields. They become SQL only when
 * GetAsync or CountAsync runs, each time against a fresh SqlStatement of the current provider
 * context. ToSql writes SELECT, FROM and WHERE, then ORDER BY, then the provider's page clause.
 * Dapper maps the returned rows onto TEntity.
 */
using System.Linq.Expressions;
using Dapper;
using RenvoVio.DataEngine.Queries.Filters;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries;

/// <summary>
/// A SELECT on TEntity built step by step: conditions (joined with AND), sorts in the order given,
/// and a page. Skip 0 and Take 0 mean no paging.
/// </summary>
public class SelectConstructor<TEntity> where TEntity : class
{
    private readonly List<IFilter> _filters = [];
    /// <summary>
    /// Sorts keep their call order, and the first one added is the main sort key.
    /// </summary>
    private readonly List<(string Property, Direction Direction)> _orders = [];
    private int _skip;
    private int _take;

    public SelectConstructor<TEntity> Where(IFilter filter)
    {
        _filters.Add(filter);
        return this;
    }

    public SelectConstructor<TEntity> Where(Expression<Predicate<TEntity>> predicate)
    {
        _filters.Add(ExpressionTranslator.Translate(predicate));
        return this;
    }

    public SelectConstructor<TEntity> OrderBy(string property, Direction direction)
    {
        _orders.Add((property, direction));
        return this;
    }

    public SelectConstructor<TEntity> Skip(int count)
    {
        // Calling Skip or Take again replaces the earlier value rather than adding to it.
        _skip = count;
        return this;
    }

    public SelectConstructor<TEntity> Take(int count)
    {
        _take = count;
        return this;
    }

    public async Task<List<TEntity>> GetAsync()
    {
        var statement = new SqlStatement<TEntity>();
        var sql = ToSql(statement);
        var rows = await SqlExecutor.RunAsync(statement.Context, sql, statement.Parameters,
            (connection, command) => connection.QueryAsync<TEntity>(command));
        return rows.ToList();
    }

    /// <summary>
    /// Counts the rows the conditions match; sorts and the page do not apply.
    /// </summary>
    public async Task<int> CountAsync()
    {
        var statement = new SqlStatement<TEntity>();
        var sql = "SELECT COUNT(*) FROM " + statement.Table + statement.Where(_filters);
        var count = await SqlExecutor.RunAsync(statement.Context, sql, statement.Parameters,
            (connection, command) => connection.ExecuteScalarAsync<object>(command));
        // The scalar is read as object and converted, because the driver's type for COUNT(*) need
        // not be int.
        return Convert.ToInt32(count);
    }

    internal string ToSql(SqlStatement<TEntity> statement)
    {
        var sql = "SELECT " + statement.SelectList() + " FROM " + statement.Table + statement.Where(_filters);
        if (_orders.Count > 0)
        {
            sql += " ORDER BY " + string.Join(", ", _orders.Select(o =>
                statement.Translation.Column(o.Property) + (o.Direction == Direction.Descending ? " DESC" : " ASC")));
        }

        // A page clause is added only when a bound is set, and the last argument tells the builder
        // whether ORDER BY is already present. For example, Skip(20).Take(10) unsorted on SQL
        // Server appends ORDER BY (SELECT NULL) OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY.
        if (_skip > 0 || _take > 0)
            sql += statement.Builder.Page(_skip, _take, _orders.Count > 0);

        return sql;
    }
}
