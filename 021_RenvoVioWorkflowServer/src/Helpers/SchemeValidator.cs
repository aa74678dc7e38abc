namespace RenvoVio.WorkflowServer.Helpers
{
    /// <summary>
    /// Anchor for the 'using static' of DatabaseOperations.29; it has no member that file calls.
    /// </summary>
    internal static class SchemeValidator
    {
    }
}
