/*
 * Internal enum with a single member, BeforeSetIdledOrFinalized, which is therefore its default
 * value.
 */
namespace RenvoVio.Workflow.Core.Runtime
{
    internal enum CallSite
    {
        BeforeSetIdledOrFinalized
    }
}
