using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.BpmnPlugin.Providers
{
    /// <summary>
    /// The action and condition the BPMN build steps put into schemes: BPMNTerminate at the end of
    /// a terminate event, BPMNMerge on the links that join parallel branches. Both are async; the
    /// sync entry points throw.
    /// </summary>
    internal class BpmnActionProvider : IWorkflowActionProvider
    {
        public const string ActionTerminate = "BPMNTerminate";
        public const string ConditionMerge = "BPMNMerge";

        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A terminate event ends every branch still running below the process, so it finishes
        /// as soon as its final activity is set.
        /// </summary>
        public async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            if (name != ActionTerminate)
                throw new NotImplementedException();

            await runtime.DeleteAllSubprocessesAsync(processInstance).ConfigureAwait(false);
        }

        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A join goes on only when no parallel branch below the process is left; each branch
        /// that merges back makes the process evaluate it again.
        /// </summary>
        public Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            if (name != ConditionMerge)
                throw new NotImplementedException();

            return runtime.CheckAllSubprocessesCompletedAsync(processInstance);
        }

        public bool IsActionAsync(string name, string schemeCode = null)
        {
            return name == ActionTerminate;
        }

        public bool IsConditionAsync(string name, string schemeCode = null)
        {
            return name == ConditionMerge;
        }

        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            return new List<string> { ActionTerminate };
        }

        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            return new List<string> { ConditionMerge };
        }
    }
}
