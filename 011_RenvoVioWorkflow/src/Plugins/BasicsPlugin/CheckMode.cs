namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// What CheckAllSubprocessesCompleted waits for: the subprocesses only, or the parent process
    /// too.
    /// </summary>
    public enum CheckMode
    {
        NotCorrect = 0, AllSubprocesses, AllSubprocessesAndParentProcess
    }
}
