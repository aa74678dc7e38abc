using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// The column of an entity property, named as the property (not the column) is.
/// </summary>
public class PropertyFilter(string property) : IFilter
{
    public string Property { get; } = property;

    public string ToSql(SqlTranslation translation) => translation.Column(Property);
}
