/*
 * Which parameters are copied when a subprocess starts: all, none, only the specified ones, or all
 * but the specified ones.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum SubprocessStartupParameterCopyStrategy
    {
        CopyAll,
        IgnoreAll,
        CopySpecified,
        IgnoreSpecified
    }
}
