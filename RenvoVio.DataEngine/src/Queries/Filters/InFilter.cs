using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class InFilter(IFilter left, IFilter right) : IFilter
{
    public IFilter Left { get; } = left;

    public IFilter Right { get; } = right;

    /// <summary>
    /// An empty list matches no row; IN () is not valid SQL.
    /// </summary>
    public string ToSql(SqlTranslation translation)
    {
        return Right is ArrayFilter { Values.Length: 0 }
            ? "1 = 0"
            : $"{Left.ToSql(translation)} IN ({Right.ToSql(translation)})";
    }
}
