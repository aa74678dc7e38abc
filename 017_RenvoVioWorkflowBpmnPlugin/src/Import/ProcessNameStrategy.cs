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

        /// <summary>
        /// Process name is based on process name, or on process id when it has no name
        /// </summary>
        Name,

        /// <summary>
        /// Process name is based on process name (or id) followed by the process's sequential
        /// number among the document's processes of that name
        /// </summary>
        NameAndSequentialNumber,
    }
}
