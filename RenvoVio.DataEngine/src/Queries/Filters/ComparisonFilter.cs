using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// Two nodes joined by a comparison operator.
/// </summary>
public abstract class ComparisonFilter(IFilter left, IFilter right, string @operator) : IFilter
{
    public IFilter Left { get; } = left;

    public IFilter Right { get; } = right;

    public virtual string ToSql(SqlTranslation translation) => $"{Left.ToSql(translation)} {@operator} {Right.ToSql(translation)}";
}
