/*
 * The parentheses make NOT negate the whole inner condition, not only its first term.
 */
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class NotFilter(IFilter filter) : IFilter
{
    public IFilter Filter { get; } = filter;

    public string ToSql(SqlTranslation translation) => $"NOT ({Filter.ToSql(translation)})";
}
