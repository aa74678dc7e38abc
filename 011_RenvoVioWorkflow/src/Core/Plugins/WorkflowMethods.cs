/*
 * Adapts plain delegates to the wider delegate shapes the runtime calls: the leading string
 * argument is discarded, and the trailing parameter string is deserialized into a string
 * dictionary before the wrapped delegate runs.
 */
using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins;

public static class WorkflowMethods
{
    public static Action<string, ProcessInstance, WorkflowRuntime, string> SyncAction(Action<ProcessInstance, WorkflowRuntime, Dictionary<string, string>> action)
    {
        var actionDelegate =
            new Action<string, ProcessInstance, WorkflowRuntime, string>((_, processInstance, runtime, actionParameter) =>
            {
                // Parsing runs on each invocation rather than once when the wrapper is built.
                var parameters = ParametersSerializer.Deserialize<Dictionary<string, string>>(actionParameter);
                action(processInstance, runtime, parameters);
            });

        return actionDelegate;
    }
    
    public static Func<string, ProcessInstance, WorkflowRuntime, string, bool> SyncCondition(Func<ProcessInstance, WorkflowRuntime, Dictionary<string, string>, bool> condition)
    {
        var conditionDelegate =
            new Func<string, ProcessInstance, WorkflowRuntime, string, bool>((_, processInstance, runtime, actionParameter) =>
            {
                // Same wrapping as SyncAction, but the condition's boolean result is passed back.
                var parameters = ParametersSerializer.Deserialize<Dictionary<string, string>>(actionParameter);
                return condition(processInstance, runtime, parameters);
            });

        return conditionDelegate;
    }
    
    public static Func<string, List<CodeActionParameterDefinition>> GetFormat(Func<List<CodeActionParameterDefinition>> getFormat)
    {
        // The string argument is ignored; each call invokes the wrapped function again.
        var conditionDelegate = new Func<string, List<CodeActionParameterDefinition>>(_ => getFormat());
        return conditionDelegate;
    }
}
