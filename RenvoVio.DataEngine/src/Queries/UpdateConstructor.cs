using System.Linq.Expressions;
using RenvoVio.DataEngine.Queries.Filters;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries;

/// <summary>
/// An UPDATE on TEntity: the properties to set and the conditions (joined with AND) of the rows.
/// </summary>
public class UpdateConstructor<TEntity> where TEntity : class
{
    private readonly List<IFilter> _filters = [];
    private readonly List<(string Property, object? Value)> _sets = [];

    public UpdateConstructor<TEntity> Where(IFilter filter)
    {
        _filters.Add(filter);
        return this;
    }

    public UpdateConstructor<TEntity> Where(Expression<Predicate<TEntity>> predicate)
    {
        _filters.Add(ExpressionTranslator.Translate(predicate));
        return this;
    }

    /// <summary>
    /// Setting a property twice keeps the last value.
    /// </summary>
    public UpdateConstructor<TEntity> Set<TProperty>(Expression<Func<TEntity, TProperty>> property, TProperty value)
    {
        var name = ExpressionTranslator.GetPropertyName(property);
        _sets.RemoveAll(s => s.Property == name);
        _sets.Add((name, value));
        return this;
    }

    /// <summary>
    /// The number of rows changed; with nothing to set no statement runs and no row changes.
    /// </summary>
    public Task<int> ExecuteAsync()
    {
        if (_sets.Count == 0)
            return Task.FromResult(0);

        var statement = new SqlStatement<TEntity>();
        SqlExecutor.EnsureWritable(statement.Context);
        var assignments = _sets.Select(set =>
        {
            var column = statement.Metadata.GetColumn(set.Property);
            column.Validate(set.Value, statement.Metadata.EntityType.Name);
            return statement.Builder.QuoteIdentifier(column.Name) + " = " + new ConstantFilter(set.Value).ToSql(statement.Translation);
        }).ToList();
        var sql = "UPDATE " + statement.Table + " SET " + string.Join(", ", assignments) + statement.Where(_filters);
        return SqlExecutor.ExecuteAsync(statement.Context, sql, statement.Parameters);
    }
}
