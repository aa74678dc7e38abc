/// <summary>
/// Puts a throw of a parameterless InvalidOperationException inside one static method that callers
/// invoke.
/// </summary>
internal sealed class ThrowHelper
{
    internal static void ThrowInvalidOperationException()
    {
        throw new System.InvalidOperationException();
    }
}
