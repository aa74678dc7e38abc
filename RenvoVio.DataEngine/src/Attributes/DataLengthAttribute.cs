namespace RenvoVio.DataEngine.Attributes;

/// <summary>
/// Longest text the column holds; longer values are refused before they reach the database.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DataLengthAttribute(int length) : Attribute
{
    public int Length { get; } = length;
}
