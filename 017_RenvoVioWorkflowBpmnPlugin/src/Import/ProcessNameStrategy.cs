namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    /// <summary>
    /// Chooses which process attribute the process name is taken from.
    /// </summary>
    public enum ProcessNameStrategy
    {
        /// <summary>
        /// Process name is based on process id or name
        /// </summary>
        NameOrId = 0,

        /// <summary>
        /// Process name is based on process id
        /// </summary>
        Id,
    }
}
