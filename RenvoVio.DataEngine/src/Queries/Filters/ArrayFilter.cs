using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// A list of values, each sent as a parameter.
/// </summary>
public class ArrayFilter(object?[] values) : IFilter
{
    public object?[] Values { get; } = values;

    public string ToSql(SqlTranslation translation) => string.Join(", ", Values.Select(translation.Parameter));
}
