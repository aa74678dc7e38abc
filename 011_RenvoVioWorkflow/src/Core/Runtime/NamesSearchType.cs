namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// All is 0, the default. All lists every implemented name and ignores exclusion rules;
    /// NotExcluded drops the names whose exclusion rule currently returns true.
    /// </summary>
    public enum NamesSearchType
    {
        All,
        NotExcluded
    }
}
