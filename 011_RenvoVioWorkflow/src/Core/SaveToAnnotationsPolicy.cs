namespace RenvoVio.Workflow.Core
{
    /// <summary>
    /// SaveAllExceptOrdinary is 0, so an unassigned field reads as it.
    /// </summary>
    public enum SaveToAnnotationsPolicy
    {
        SaveAllExceptOrdinary,

        DontSave,

        SaveSpecified,

        /// <summary>
        /// Values are written to annotations only when they changed.
        /// </summary>
        IfChanged,

        /// <summary>
        /// An existing annotation value is kept rather than replaced on save.
        /// </summary>
        IfNotExistsOnly,

        /// <summary>
        /// Values are written to annotations only if they were specified.
        /// </summary>
        IfSpecified
    }
}
