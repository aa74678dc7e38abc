using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Type of the global parameters that hold the global code actions, one per name.
        /// </summary>
        private const string GlobalCodeActionsParameterType = "CodeAction";

        /// <summary>
        /// Loads the global code actions from persistence, compiles them and puts them in force
        /// for every scheme, then raises GlobalCodeActionsCompiled with the errors by code action
        /// name. With ignoreNotCompiledGlobalActions the code actions that compile are put in
        /// force and the others left out; otherwise any error keeps the previous ones in force and
        /// throws CodeActionsCompilationException.
        /// </summary>
        public async Task CompileGlobalCodeActionsAsync(bool ignoreNotCompiledGlobalActions = false)
        {
            // Taken before loading, so a change saved during the compilation is newer and is
            // compiled again by the next check of the multi-server service timer.
            var compilationTime = RuntimeDateTimeNow;

            var codeActions = await PersistenceProvider
                .LoadGlobalParametersAsync<CodeActionDefinition>(GlobalCodeActionsParameterType)
                .ConfigureAwait(false);

            var globalCodeActions = (codeActions ?? new List<CodeActionDefinition>()).Where(ca => ca != null).ToList();
            foreach (var codeAction in globalCodeActions)
            {
                codeAction.IsGlobal = true;
            }

            var invoker = CodeActionsCompiller.CompileGlobalCodeActions(globalCodeActions, ignoreNotCompiledGlobalActions, out var errors);
            errors ??= new Dictionary<string, string>();

            if (errors.Any())
            {
                LogErrorIfLoggerExists("Global code actions were not compiled.", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, Id },
                    { "Errors", string.Join("; ", errors.Select(e => $"{e.Key}: {e.Value}")) }
                });
            }

            if (invoker != null)
            {
                CodeActionUtils.SetGlobalCodeActionsInvoker(this, invoker);
                LastGlobalActionsCompilationTime = compilationTime;
            }

            GlobalCodeActionsCompiled?.Invoke(this, new CodeActionsCompiledEventArgs(errors));

            if (invoker == null)
                throw new CodeActionsCompilationException(CodeActionsCompiller.GlobalCodeActionsName, errors);
        }
    }
}
