using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// A node of a condition tree: a property, a constant, or an operation over other nodes.
/// </summary>
public interface IFilter
{
    /// <summary>
    /// The SQL of the node; constants become parameters of the translation.
    /// </summary>
    string ToSql(SqlTranslation translation);
}
