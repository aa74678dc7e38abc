/*
 * Turns every action name the action provider reports into a designer activity, wrapping each in a
 * GeneratedCustomActivity. For each name, IsActionAsync decides whether the activity gets an async
 * or a sync delegate. Both delegates serialize the parameter dictionary into one string before
 * calling the provider. The parameter format is supplied as a delegate, so it is looked up only
 * when that delegate is called. All generated activities share the single disabled getter passed
 * to the constructor.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins;

public sealed class CustomActivityGenerator
{
    private readonly IWorkflowActionProvider _actionProvider;
    private readonly IDesignerParameterFormatProvider _designerParameterFormatProvider;
    private readonly DisabledGetter _disabledGetter;

    public CustomActivityGenerator(
        IWorkflowActionProvider actionProvider,
        IDesignerParameterFormatProvider designerParameterFormatProvider,
        DisabledGetter disabledGetter)
    {
        _actionProvider = actionProvider;
        _designerParameterFormatProvider = designerParameterFormatProvider;
        _disabledGetter = disabledGetter;
    }

    public List<ActivityBase> GenerateCustomActivities()
    {
        List<ActivityBase> result = new();
        // The list keeps the provider's order, and there is one activity per returned name, with
        // no de-duplication.
        foreach (string actionName in _actionProvider.GetActions(null, NamesSearchType.NotExcluded))
        {
            // The activity name and display name are both the raw action name; only the
            // description adds a prefix.
            string name = actionName;
            string displayName = actionName;
            string description = $"Activity: {actionName}";

            // The local function captures actionName, and a foreach variable is fresh on each
            // iteration, so each activity's getter and delegates keep their own action name.
            List<CodeActionParameterDefinition> ParametersGetter()
            {
                return _designerParameterFormatProvider.GetFormat(CodeActionType.Action, actionName);
            }

            if (_actionProvider.IsActionAsync(actionName))
            {
                async Task ActionAsync(
                    WorkflowRuntime runtime,
                    ProcessInstance processInstance,
                    Dictionary<string, string?> parameters,
                    CancellationToken token)
                {
                    // The provider takes parameters as a single serialized string, not as the
                    // dictionary the runtime passes in.
                    string parametersString = ParametersSerializer.Serialize(parameters);
                    await _actionProvider
                        .ExecuteActionAsync(actionName, processInstance, runtime, parametersString, token)
                        .ConfigureAwait(false);
                }

                var asyncActivity = new GeneratedCustomActivity(
                    name,
                    displayName,
                    description,
                    new CustomActivityAsyncAction(ActionAsync),
                    ParametersGetter,
                    _disabledGetter);

                result.Add(asyncActivity);
            }
            else
            {
                // This is the sync counterpart of ActionAsync, and it takes no cancellation token.
                void Action(
                    WorkflowRuntime runtime,
                    ProcessInstance processInstance,
                    Dictionary<string, string?> parameters)
                {
                    string parametersString = ParametersSerializer.Serialize(parameters);
                    _actionProvider.ExecuteAction(actionName, processInstance, runtime, parametersString);
                }

                var activity = new GeneratedCustomActivity(
                    name,
                    displayName,
                    description,
                    new CustomActivitySyncAction(Action),
                    ParametersGetter,
                    _disabledGetter);

                result.Add(activity);
            }
        }

        return result;
    }
}
