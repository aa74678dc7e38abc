using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// A value, always sent as a parameter; null is the SQL NULL.
/// </summary>
public class ConstantFilter(object? value) : IFilter
{
    public object? Value { get; } = value;

    public string ToSql(SqlTranslation translation) => Value is null ? "NULL" : translation.Parameter(Value);
}
