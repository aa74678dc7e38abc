/*
 * Finds the expression invoker, subprocess name getter invoker or expression manager to use for a
 * process definition. All three methods branch the same way. A subprocess scheme that has a root
 * scheme id uses the root scheme's object, which is loaded asynchronously through the runtime's
 * builder. A non-subprocess scheme uses its own object. A subprocess scheme without a root id
 * matches neither branch and throws.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public static class ExpressionsUtils
    {
        public static async Task<ExpressionsInvoker> GetExpressionInvokerAsync(WorkflowRuntime runtime,
            ProcessDefinition processDefinition)
        {
            // Subprocess schemes do not answer from their own definition; they hand off to the
            // root scheme when its id is known.
            if (processDefinition.IsSubprocessScheme)
            {
                if (processDefinition.RootSchemeId.HasValue)
                {
                    // The root scheme is fetched by id through the builder, and its invoker is
                    // returned as is.
                    var relatedProcess =
                        await runtime.Builder.GetProcessSchemeAsync(processDefinition.RootSchemeId.Value)
                            .ConfigureAwait(false);
                    return relatedProcess.ExpressionsInvoker;
                }
            }

            // Reached for non-subprocess schemes, and also for subprocess schemes whose
            // RootSchemeId is null; only the first kind is handled here.
            if (!processDefinition.IsSubprocessScheme)
            {
                return processDefinition.ExpressionsInvoker;
            }


            // Only a subprocess scheme with no root scheme id gets here.
            throw new Exception(
                $"Unable to get {ExpressionsInvoker.FunctionNameStatic} invoker for {processDefinition.Name} scheme");
        }

        /// <summary>
        /// Same resolution as GetExpressionInvokerAsync, but it returns the subprocess name getter
        /// invoker.
        /// </summary>
        public static async Task<SubprocessNameGetterInvoker> GeSubprocessNameGetterInvokerAsync(
            WorkflowRuntime runtime, ProcessDefinition processDefinition)
        {
            if (processDefinition.IsSubprocessScheme)
            {
                if (processDefinition.RootSchemeId.HasValue)
                {
                    var relatedProcess =
                        await runtime.Builder.GetProcessSchemeAsync(processDefinition.RootSchemeId.Value)
                            .ConfigureAwait(false);
                    return relatedProcess.SubprocessNameGetterInvoker;
                }
            }

            if (!processDefinition.IsSubprocessScheme)
            {
                return processDefinition.SubprocessNameGetterInvoker;
            }


            throw new Exception(
                $"Unable to get {SubprocessNameGetterInvoker.FunctionNameStatic} invoker for {processDefinition.Name} scheme");
        }

        /// <summary>
        /// Same resolution again, returning the ExpressionManager of the root scheme or of the
        /// definition itself.
        /// </summary>
        public static async Task<ExpressionManager> GetExpressionManagerAsync(WorkflowRuntime runtime,
            ProcessDefinition processDefinition)
        {
            if (processDefinition.IsSubprocessScheme)
            {
                if (processDefinition.RootSchemeId.HasValue)
                {
                    var relatedProcess =
                        await runtime.Builder.GetProcessSchemeAsync(processDefinition.RootSchemeId.Value)
                            .ConfigureAwait(false);
                    return relatedProcess.ExpressionManager;
                }
            }

            if (!processDefinition.IsSubprocessScheme)
            {
                return processDefinition.ExpressionManager;
            }

            throw new Exception($"Unable to get Expression Manager invoker for {processDefinition.Name} scheme");
        }
    }
}
