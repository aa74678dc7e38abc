namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    /// <summary>
    /// Represents a system error.
    /// </summary>
    /// <param name="Message">The error message.</param>
    public record SystemError(string Message);
}
