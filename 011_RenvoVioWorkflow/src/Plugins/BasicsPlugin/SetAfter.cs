namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// When SetActivity and SetState move the process: right after the action, or after the
    /// whole activity has been executed.
    /// </summary>
    public enum SetAfter
    {
        NotCorrect = 0, AfterAction, AfterActivity
    }
}
