/*
 * Its six members cover every ordering of Local, Global and Provider.
 */
namespace RenvoVio.Workflow.Core.Runtime
{
    public enum ExecutionSearchOrder
    {
        LocalGlobalProvider,
        GlobalLocalProvider,
        LocalProviderGlobal,
        GlobalProviderLocal,
        ProviderLocalGlobal,
        ProviderGlobalLocal
    }
}
