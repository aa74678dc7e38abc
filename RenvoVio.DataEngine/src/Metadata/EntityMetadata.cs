using System.Reflection;
using RenvoVio.DataEngine.Attributes;

namespace RenvoVio.DataEngine.Metadata;

/// <summary>
/// Table and columns of an entity class for one provider. Public read/write properties are the
/// columns; the table is named by [TableName] unless GetNameFn renames it.
/// </summary>
public class EntityMetadata
{
    public EntityMetadata(Type entityType)
    {
        EntityType = entityType;
        OriginalName = entityType.GetCustomAttribute<TableNameAttribute>()?.Name ?? entityType.Name;
        Columns = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Select(p => new ColumnMetadata(p))
            .ToList();
    }

    public Type EntityType { get; }

    public string OriginalName { get; }

    public Func<string, string> GetNameFn { get; set; } = name => name;

    /// <summary>
    /// The table name in the database.
    /// </summary>
    public string Name => GetNameFn(OriginalName);

    public List<ColumnMetadata> Columns { get; }

    /// <summary>
    /// The column of a property; an unknown property (e.g. a filter field the entity lacks) is an
    /// error rather than a silently ignored condition.
    /// </summary>
    public ColumnMetadata GetColumn(string property)
    {
        return Columns.FirstOrDefault(c => c.OriginalName == property)
               ?? throw new ArgumentException($"{EntityType.Name} has no property '{property}'.", nameof(property));
    }
}
