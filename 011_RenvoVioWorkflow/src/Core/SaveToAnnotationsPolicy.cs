namespace RenvoVio.Workflow.Core
{
    /// <summary>
    /// SaveAllExceptOrdinary is 0, so an unassigned field reads as it.
    /// </summary>
    public enum SaveToAnnotationsPolicy
    {
        SaveAllExceptOrdinary,

        DontSave,

        SaveSpecified
    }
}
