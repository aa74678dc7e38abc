/*
 * Runs as a build step over a process definition and attaches the FillApprovalHistory action to
 * activities that have a state. The action goes into both the pre-execution list and the execution
 * list, and only when it is not already there. Running the step twice therefore adds nothing the
 * second time. Any exception becomes a failed result that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    public class AutoApprovalHistoryBuilderStep : BuildStep
    {
        private List<string> Schemes;
        private const string AssignmentPluginSystemSchemeCode = "RenvoVio.Workflow.Plugins.AssigmentPlugin.CheckDeadlines";
        /// <summary>
        /// A null list is treated as empty, and the filter below treats an empty list as matching
        /// every scheme.
        /// </summary>
        public AutoApprovalHistoryBuilderStep(List<string> schemes)
        {
            Schemes = schemes ?? new List<string>();
        }
        public override string Name => "AutoApprovalHistoryBuilderStep";
        public override async Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition)
        {
            // The assignment plugin's deadline-check scheme is returned unchanged.
            if (processDefinition.Name == AssignmentPluginSystemSchemeCode)
                return BuildStepResult.Success(processDefinition);

            var addRecordActionName = HelperEnum.Name(ActionsAsyncApprovalPlugin.FillApprovalHistory);
            try
            {
                // Activities whose State is null or whitespace are skipped.
                var activities = processDefinition.Activities
                    .Where(activity => !string.IsNullOrWhiteSpace(activity.State) &&
                                       (Schemes.Contains(activity.SchemeCode) || Schemes.Count < 1));
                foreach (var activity in activities)
                {
                    // The order is one past the current count, and the two lists are numbered
                    // separately. For example, with two pre-execution actions and none in
                    // Implementation, the orders become "3" and "1".
                    if (activity.PreExecutionImplementation.All(x => x.ActionName != addRecordActionName))
                    {
                        var order = activity.PreExecutionImplementation.Count + 1;
                        activity.AddPreExecutionAction(
                            ActionDefinitionReference.Create(addRecordActionName, order.ToString(CultureInfo.InvariantCulture), String.Empty));
                    }

                    if (activity.Implementation.All(x => x.ActionName != addRecordActionName))
                    {
                        var order = activity.Implementation.Count + 1;
                        activity.AddAction(
                            ActionDefinitionReference.Create(addRecordActionName, order.ToString(CultureInfo.InvariantCulture), String.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                return BuildStepResult.Fail(ex.Message);
            }

            return BuildStepResult.Success(processDefinition);
        }
    }
}
