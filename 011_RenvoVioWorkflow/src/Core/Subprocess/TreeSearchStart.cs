namespace RenvoVio.Workflow.Core.Subprocess
{
    /// <summary>
    /// FromMe is 0, the default. FromDirectRoot and RootProcessInstance are other names for
    /// FromRoot, and CurrentProcessInstance for FromMe, so the tree search treats them alike.
    /// </summary>
    public enum TreeSearchStart
    {
        FromMe,
        FromParent,
        FromRoot,
        FromDirectRoot = FromRoot,
        CurrentProcessInstance = FromMe,
        RootProcessInstance = FromRoot
    }
}
