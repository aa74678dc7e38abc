/*
 * Both sides are joined by AND inside parentheses, so the grouping survives nesting under OR or
 * NOT.
 */
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class AndFilter(IFilter left, IFilter right) : IFilter
{
    public IFilter Left { get; } = left;

    public IFilter Right { get; } = right;

    public string ToSql(SqlTranslation translation) => $"({Left.ToSql(translation)} AND {Right.ToSql(translation)})";
}
