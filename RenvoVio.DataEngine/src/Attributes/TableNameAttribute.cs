namespace RenvoVio.DataEngine.Attributes;

/// <summary>
/// Name of the table an entity class is stored in; without it the class name is used.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TableNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
