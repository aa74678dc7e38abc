namespace RenvoVio.Workflow.Core.Runtime.Shutdown
{
    /// <summary>
    /// Stopped is 0, so a new ShutdownManager, whose state field is 0, starts Stopped.
    /// </summary>
    public enum ShutdownManagerState
    {
        Stopped,
        Running,
        ShuttingDown
    }
}
