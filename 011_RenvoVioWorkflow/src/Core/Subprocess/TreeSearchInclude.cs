namespace RenvoVio.Workflow.Core.Subprocess
{
    /// <summary>
    /// OnlyStartPoint is 0. The AllUp members walk the ancestors up to the root, the AllDown
    /// members take every descendant; the start point is added only for the IncludeStartPoint ones.
    /// </summary>
    public enum TreeSearchInclude
    {
        OnlyStartPoint,
        AllDownIncludeStartPoint,
        AllDownExcludeStartPoint,
        AllUpIncludeStartPoint,
        AllUpExcludeStartPoint
    }
}
