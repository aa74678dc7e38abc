/// <summary>
/// Holds two internal string constants, FodyVersion and ConfigureAwait, each a dotted four-part
/// version string.
/// </summary>
internal class NorroLorCore_ProcessedByFody
{
    internal const string FodyVersion = "6.6.3.0";
    internal const string ConfigureAwait = "3.3.1.0";
}
