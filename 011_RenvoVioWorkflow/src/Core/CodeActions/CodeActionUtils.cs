using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.CodeActions
{
    /// <summary>
    /// Finds the code actions invoker that implements a rule. Two invokers are searched: the local
    /// one of the scheme (a subprocess scheme uses the one of its root scheme) and the global one
    /// of the runtime, which is the default invoker. The runtime's ExecutionSearchOrder decides
    /// which of the two is searched first.
    /// </summary>
    public static class CodeActionUtils
    {
        private static readonly ConditionalWeakTable<WorkflowRuntime, CodeActionsInvoker> GlobalInvokers =
            new ConditionalWeakTable<WorkflowRuntime, CodeActionsInvoker>();

        /// <summary>
        /// Returns the invoker holding the rule check, and whether it is the global (default) one;
        /// (null, false) when neither invoker holds it. The process definition may be null, and
        /// then only the global invoker is searched.
        /// </summary>
        public static Task<(CodeActionsInvoker Invoker, bool IsDefault)> GetCodeActionsInvokerForRuleCheckAsync(string ruleName, WorkflowRuntime runtime,
            ProcessDefinition processDefinition)
        {
            return GetCodeActionsInvokerAsync(runtime, processDefinition, invoker => invoker.ExistsRuleCheck(ruleName));
        }

        /// <summary>
        /// Same search as GetCodeActionsInvokerForRuleCheckAsync, for a rule that lists identities.
        /// </summary>
        public static Task<(CodeActionsInvoker Invoker, bool IsDefault)> GetCodeActionsInvokerForRuleGetAsync(string ruleName, WorkflowRuntime runtime,
            ProcessDefinition processDefinition)
        {
            return GetCodeActionsInvokerAsync(runtime, processDefinition, invoker => invoker.ExistsRuleGet(ruleName));
        }

        /// <summary>
        /// Sets the invoker of the global code actions of the runtime, replacing the previous one;
        /// null removes it.
        /// </summary>
        internal static void SetGlobalCodeActionsInvoker(WorkflowRuntime runtime, CodeActionsInvoker invoker)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            if (invoker == null)
            {
                GlobalInvokers.Remove(runtime);
                return;
            }

            GlobalInvokers.AddOrUpdate(runtime, invoker);
        }

        /// <summary>
        /// The invoker of the global code actions of the runtime, or null before they are compiled.
        /// </summary>
        internal static CodeActionsInvoker GetGlobalCodeActionsInvoker(WorkflowRuntime runtime)
        {
            return runtime != null && GlobalInvokers.TryGetValue(runtime, out var invoker) ? invoker : null;
        }

        private static async Task<(CodeActionsInvoker Invoker, bool IsDefault)> GetCodeActionsInvokerAsync(WorkflowRuntime runtime,
            ProcessDefinition processDefinition, Func<CodeActionsInvoker, bool> holdsCodeAction)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            var localInvoker = processDefinition == null
                ? null
                : await GetLocalCodeActionsInvokerAsync(runtime, processDefinition).ConfigureAwait(false);
            var globalInvoker = GetGlobalCodeActionsInvoker(runtime);

            var inLocal = localInvoker != null && holdsCodeAction(localInvoker);
            var inGlobal = globalInvoker != null && holdsCodeAction(globalInvoker);

            if (runtime.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal())
            {
                if (inLocal)
                    return (localInvoker, false);
                if (inGlobal)
                    return (globalInvoker, true);
            }
            else
            {
                if (inGlobal)
                    return (globalInvoker, true);
                if (inLocal)
                    return (localInvoker, false);
            }

            return (null, false);
        }

        /// <summary>
        /// A subprocess scheme is not compiled; its code actions are those of its root scheme,
        /// loaded through the runtime builder on every call.
        /// </summary>
        private static async Task<CodeActionsInvoker> GetLocalCodeActionsInvokerAsync(WorkflowRuntime runtime, ProcessDefinition processDefinition)
        {
            if (!processDefinition.IsSubprocessScheme)
                return processDefinition.CodeActionsInvoker;

            var rootProcessDefinition = await runtime.Builder.GetProcessSchemeAsync(processDefinition.RootSchemeId.Value).ConfigureAwait(false);
            return rootProcessDefinition?.CodeActionsInvoker;
        }
    }
}
