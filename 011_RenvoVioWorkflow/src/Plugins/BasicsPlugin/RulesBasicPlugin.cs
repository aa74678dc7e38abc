namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Only NotCorrect, so this plugin has no synchronous rules.
    /// </summary>
    public enum RulesBasicPlugin
    {
        NotCorrect = 0
    }
}
