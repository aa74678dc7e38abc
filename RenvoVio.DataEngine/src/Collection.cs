/*
 * Gives access to one entity's table. Select, update and delete go through constructor objects,
 * while inserts are written here as parameterized INSERT statements with each column validated
 * first. An array insert runs in the context's open transaction when there is one, and otherwise
 * opens its own transaction and commits it after the last row.
 */
using System.Linq.Expressions;
using RenvoVio.DataEngine.Queries;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine;

public class Collection<TEntity> : ICollection<TEntity> where TEntity : class
{
    /// <summary>
    /// Static, so a single Session is shared by all collections of the same entity type.
    /// </summary>
    private static readonly Session Session = new();

    public SelectConstructor<TEntity> Select() => new();

    public UpdateConstructor<TEntity> Update() => new();

    public DeleteConstructor<TEntity> Delete() => new();

    public Task<int> InsertAsync(TEntity entity)
    {
        var statement = new SqlStatement<TEntity>();
        SqlExecutor.EnsureWritable(statement.Context);
        var entityName = statement.Metadata.EntityType.Name;
        var columns = statement.Metadata.Columns;
        // ToList runs the projection once, in column order. Every value is validated before the
        // SQL is built, and what Parameters.Add returns is written into VALUES.
        var values = columns.Select(column =>
        {
            var value = column.Property.GetValue(entity);
            column.Validate(value, entityName);
            return statement.Parameters.Add(value);
        }).ToList();
        // Column names are quoted by the provider builder, and the values never enter the SQL
        // text.
        var sql = "INSERT INTO " + statement.Table + " (" + string.Join(", ", columns.Select(c => statement.Builder.QuoteIdentifier(c.Name)))
                  + ") VALUES (" + string.Join(", ", values) + ")";
        return SqlExecutor.ExecuteAsync(statement.Context, sql, statement.Parameters);
    }

    public async Task<int> InsertAsync(TEntity[] entities)
    {
        // An empty array returns 0 without opening a transaction.
        if (entities.Length == 0)
            return 0;

        var context = ProviderContext.Current;
        // Inside an open transaction the rows simply join it and are committed by its owner.
        if (context.Transaction != null)
            return await InsertEachAsync(entities);

        await using var transaction = await Session.BeginTransactionAsync();
        var inserted = await InsertEachAsync(entities);
        // Reached only when every insert succeeded. If one throws, the commit is skipped and await
        // using disposes the transaction.
        await transaction.CommitAsync();
        return inserted;
    }

    public async Task<TEntity?> FirstAsync(Expression<Predicate<TEntity>> predicate)
    {
        // Take(1) limits the query to one row. The result is null when none matches.
        return (await Select().Where(predicate).Take(1).GetAsync()).FirstOrDefault();
    }

    public Task<int> DeleteAsync(Expression<Predicate<TEntity>> predicate)
    {
        return Delete().Where(predicate).ExecuteAsync();
    }

    private async Task<int> InsertEachAsync(TEntity[] entities)
    {
        var inserted = 0;
        // Rows go one at a time and the affected counts are summed: three entities each inserting
        // one row give 3.
        foreach (var entity in entities)
            inserted += await InsertAsync(entity);

        return inserted;
    }
}
