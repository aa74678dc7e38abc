/*
 * Tests the rendered node for NULL, as ExpressionTranslator produces for == null.
 */
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class IsNullFilter(IFilter filter) : IFilter
{
    public IFilter Filter { get; } = filter;

    public string ToSql(SqlTranslation translation) => $"{Filter.ToSql(translation)} IS NULL";
}
