namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Reads an ExecutionSearchOrder as positions: Local is the scheme's own code, Global the
    /// global code actions, Provider the action or rule provider.
    /// </summary>
    public static class ExecutionSearchOrderExtensions
    {
        public static bool IsProviderFirst(this ExecutionSearchOrder order)
        {
            return order == ExecutionSearchOrder.ProviderLocalGlobal ||
                   order == ExecutionSearchOrder.ProviderGlobalLocal;
        }

        public static bool IsProviderLast(this ExecutionSearchOrder order)
        {
            return order == ExecutionSearchOrder.LocalGlobalProvider ||
                   order == ExecutionSearchOrder.GlobalLocalProvider;
        }

        /// <summary>
        /// True when Local comes before Global, wherever Provider stands.
        /// </summary>
        public static bool IsLocalPrevailGlobal(this ExecutionSearchOrder order)
        {
            return order == ExecutionSearchOrder.LocalGlobalProvider ||
                   order == ExecutionSearchOrder.LocalProviderGlobal ||
                   order == ExecutionSearchOrder.ProviderLocalGlobal;
        }
    }
}
