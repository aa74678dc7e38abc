using RenvoVio.DataEngine.Metadata;
using RenvoVio.DataEngine.Queries.Filters;

namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// The parts every statement on TEntity starts from, for the current context: the table name in its
/// schema, the columns, and a parameter list the filters write into.
/// </summary>
internal sealed class SqlStatement<TEntity> where TEntity : class
{
    public SqlStatement()
    {
        Context = ProviderContext.Current;
        Builder = Context.Builder;
        Metadata = MetadataPool<TEntity>.GetMetadata(Builder.Name);
        Parameters = new SqlParameters(Builder);
        Translation = new SqlTranslation(Builder, Metadata, Parameters);
        Table = Builder.TableName(Context.Options.DatabaseSchema, Metadata.Name);
    }

    public ProviderContext Context { get; }

    public IProviderBuilder Builder { get; }

    public EntityMetadata Metadata { get; }

    public SqlParameters Parameters { get; }

    public SqlTranslation Translation { get; }

    public string Table { get; }

    /// <summary>
    /// " WHERE a AND b ..." for the filters, or nothing when there are none.
    /// </summary>
    public string Where(IReadOnlyCollection<IFilter> filters)
    {
        return filters.Count == 0
            ? ""
            : " WHERE " + string.Join(" AND ", filters.Select(f => f.ToSql(Translation)));
    }

    /// <summary>
    /// Columns named as their properties, so rows map back onto the entity whatever the column names.
    /// </summary>
    public string SelectList()
    {
        return string.Join(", ", Metadata.Columns.Select(c => c.Name == c.OriginalName
            ? Builder.QuoteIdentifier(c.Name)
            : Builder.QuoteIdentifier(c.Name) + " AS " + Builder.QuoteIdentifier(c.OriginalName)));
    }
}
