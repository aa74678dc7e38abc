namespace RenvoVio.Workflow.Core.Runtime.ProcessRestoring
{
    /// <summary>
    /// Default is 0 and takes the default restore path, as a null decision does.
    /// </summary>
    public enum RestoreDecisionTypes
    {
        Default,
        Delete,
        RunFromCurrentActivity,
        RunFromNewActivity,
        ResumeFromCurrentActivity,
        ResumeFromNewActivity
    }
}
