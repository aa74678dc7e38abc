namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// A persisted parameter, embedded in the "Persistence" array of its process document.
    /// </summary>
    public class WorkflowProcessInstancePersistence
    {
        public string ParameterName { get; set; }

        /// <summary>
        /// The value as JSON text.
        /// </summary>
        public string Value { get; set; }
    }
}
