using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class LikeFilter(IFilter left, IFilter right) : IFilter
{
    public IFilter Left { get; } = left;

    public IFilter Right { get; } = right;

    /// <summary>
    /// '!' is the escape character LikePatternFilter escapes with.
    /// </summary>
    public string ToSql(SqlTranslation translation) => $"{Left.ToSql(translation)} LIKE {Right.ToSql(translation)} ESCAPE '!'";
}
