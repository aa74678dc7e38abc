namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    /// <summary>
    /// Hints on how a converted process should be handled.
    /// </summary>
    public enum ConvertedProcessHintType
    {
        /// <summary>
        /// No hints
        /// </summary>
        None = 0,

        /// <summary>
        /// Do not save converted process
        /// </summary>
        DontSave,
    }
}
