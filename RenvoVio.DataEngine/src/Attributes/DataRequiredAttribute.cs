namespace RenvoVio.DataEngine.Attributes;

/// <summary>
/// The column takes no null: an insert or a Set with null is refused before it reaches the database.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DataRequiredAttribute : Attribute;
