using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

public class EqualFilter(IFilter left, IFilter right) : ComparisonFilter(left, right, "=")
{
    /// <summary>
    /// Equality with null is written IS NULL, since = NULL matches nothing.
    /// </summary>
    public override string ToSql(SqlTranslation translation)
        => Right is ConstantFilter { Value: null } ? $"{Left.ToSql(translation)} IS NULL" : base.ToSql(translation);
}
