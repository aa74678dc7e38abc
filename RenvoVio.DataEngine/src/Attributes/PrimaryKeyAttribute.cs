namespace RenvoVio.DataEngine.Attributes;

/// <summary>
/// Marks the key column of an entity.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute : Attribute;
