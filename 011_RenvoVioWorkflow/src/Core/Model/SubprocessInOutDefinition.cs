/*
 * Marks subprocess in and out handling as automatic, at start, or at finalize.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum SubprocessInOutDefinition
    {
        Auto,
        Start,
        Finalize
    }
}
