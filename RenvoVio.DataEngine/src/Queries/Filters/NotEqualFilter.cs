using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class NotEqualFilter(IFilter left, IFilter right) : ComparisonFilter(left, right, "<>")
{
    /// <summary>
    /// Inequality with null is written IS NOT NULL, since &lt;&gt; NULL matches nothing.
    /// </summary>
    public override string ToSql(SqlTranslation translation)
        => Right is ConstantFilter { Value: null } ? $"{Left.ToSql(translation)} IS NOT NULL" : base.ToSql(translation);
}
