namespace RenvoVio.Workflow.Plugins.LoopsPlugin
{
    /// <summary>
    /// NotCorrect is 0, so a missing state parameter reads as NotCorrect. Default lets the loop
    /// step; Continue is reset to Default on the next run, Break and Complete stop stepping.
    /// </summary>
    public enum LoopState
    {
        NotCorrect,
        Default,
        Continue,
        Break,
        Complete
    }
}
