using System.Globalization;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// A LIKE pattern made from a constant text: its own wildcards are escaped, so it matches literally,
/// and % is added where the pattern type leaves the value open.
/// </summary>
public class LikePatternFilter(IFilter filter, LikePatternType type) : IFilter
{
    public IFilter Filter { get; } = filter;

    public LikePatternType Type { get; } = type;

    public string ToSql(SqlTranslation translation)
    {
        if (Filter is not ConstantFilter constant)
            throw new NotSupportedException("A LIKE pattern is made from a constant only.");

        var text = translation.Builder.EscapeLike(Convert.ToString(constant.Value, CultureInfo.InvariantCulture) ?? "");
        var pattern = Type switch
        {
            LikePatternType.Prefix => text + "%",
            LikePatternType.Suffix => "%" + text,
            _ => "%" + text + "%"
        };
        return translation.Parameter(pattern);
    }
}
