using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Supplies the actions and conditions a scheme calls by name. Each one is either sync or
    /// async; the Is*Async members tell which method the engine calls.
    /// </summary>
    public interface IWorkflowActionProvider
    {
        /// <summary>
        /// Runs a sync action; used when IsActionAsync returns false for it.
        /// </summary>
        void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter);

        /// <summary>
        /// Runs an async action; used when IsActionAsync returns true for it.
        /// </summary>
        Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token);

        /// <summary>
        /// Evaluates a sync condition; used when IsConditionAsync returns false for it.
        /// </summary>
        bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter);

        /// <summary>
        /// Evaluates an async condition; used when IsConditionAsync returns true for it.
        /// </summary>
        Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token);

        /// <summary>
        /// Whether the action runs by ExecuteActionAsync. A null scheme code asks about the
        /// provider as a whole.
        /// </summary>
        bool IsActionAsync(string name, string schemeCode = null);

        /// <summary>
        /// Whether the condition runs by ExecuteConditionAsync. A null scheme code asks about the
        /// provider as a whole.
        /// </summary>
        bool IsConditionAsync(string name, string schemeCode = null);

        /// <summary>
        /// Names of the actions, sync and async, this provider implements for the scheme.
        /// </summary>
        List<string> GetActions(string schemeCode, NamesSearchType namesSearchType);

        /// <summary>
        /// Names of the conditions, sync and async, this provider implements for the scheme.
        /// </summary>
        List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType);
    }
}
