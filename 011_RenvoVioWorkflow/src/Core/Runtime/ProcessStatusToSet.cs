namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Status a ProcessStatusUnlockContext applies when it is disposed. Unlock releases the
    /// Running status taken to lock the process.
    /// </summary>
    public enum ProcessStatusToSet
    {
        Unlock
    }
}
