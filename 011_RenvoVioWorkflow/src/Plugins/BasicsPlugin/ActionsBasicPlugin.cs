namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Synchronous actions of the BasicPlugin. Member names are the action names shown in the
    /// designer; zero is reserved for an unset or unrecognised value.
    /// </summary>
    public enum ActionsBasicPlugin
    {
        NotCorrect = 0, SetActivity
    }
}
