/*
 * Rules for merging parameters when a subprocess finalizes.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum SubprocessFinalizeParameterMergeStrategy
    {
        OverwriteAllNulls,
        OverwriteAll,
        OverwriteSpecified,
        DontOverwriteSpecified
    }
}
