using System.Reflection;
using RenvoVio.DataEngine.Attributes;

namespace RenvoVio.DataEngine.Metadata;

/// <summary>
/// One stored property of an entity. The column is named after the property unless GetNameFn
/// renames it for a provider (e.g. Oracle's LOCKFLAG for Lock).
/// </summary>
public class ColumnMetadata
{
    public ColumnMetadata(PropertyInfo property)
    {
        Property = property;
        OriginalName = property.Name;
        IsPrimaryKey = property.IsDefined(typeof(PrimaryKeyAttribute));
        IsRequired = property.IsDefined(typeof(DataRequiredAttribute));
        MaxLength = property.GetCustomAttribute<DataLengthAttribute>()?.Length;
    }

    public PropertyInfo Property { get; }

    /// <summary>
    /// The property name, which filters, sorts and the result mapping use.
    /// </summary>
    public string OriginalName { get; }

    public Func<string, string> GetNameFn { get; set; } = name => name;

    /// <summary>
    /// The column name in the database.
    /// </summary>
    public string Name => GetNameFn(OriginalName);

    public bool IsPrimaryKey { get; }

    public bool IsRequired { get; }

    public int? MaxLength { get; }

    /// <summary>
    /// Refuses a value the column attributes do not allow, naming the entity and the property.
    /// </summary>
    public void Validate(object? value, string entityName)
    {
        if (value is null && IsRequired)
            throw new ArgumentException($"{entityName}.{OriginalName} is required.");

        if (value is string text && MaxLength.HasValue && text.Length > MaxLength.Value)
            throw new ArgumentException($"{entityName}.{OriginalName} is longer than {MaxLength.Value} characters.");
    }
}
