namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Only NotCorrect, so this plugin has no synchronous conditions; CheckParameter is async.
    /// </summary>
    public enum ConditionsBasicPlugin
    {
        NotCorrect = 0
    }
}
