namespace RenvoVio.DataEngine.Queries.Filters;

/// <summary>
/// Where the text may stand in the value: anywhere (Full), at its start (Prefix) or at its end (Suffix).
/// </summary>
public enum LikePatternType
{
    Full,
    Prefix,
    Suffix
}
