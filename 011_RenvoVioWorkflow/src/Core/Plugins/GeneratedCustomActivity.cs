/*
 * Wraps caller-supplied delegates as a workflow activity: type, title and description are fixed at
 * construction, while parameter definitions and the disabled flag are fetched from getters on each
 * read. Execution runs whichever action delegate was given. One constructor stores an async action
 * and the other a sync one, so only one of the two action fields is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins;

public sealed class GeneratedCustomActivity : ActivityBase
{
    /// <summary>
    /// At most one of these two is non-null; ExecutionAsync checks the async one first.
    /// </summary>
    private readonly CustomActivityAsyncAction _asyncAction;
    private readonly CustomActivitySyncAction _syncAction;
    private readonly ParametersGetter _parametersGetter;
    private readonly DisabledGetter _disabledGetter;
    
    public GeneratedCustomActivity(string type, string title, string description, CustomActivityAsyncAction asyncAction, ParametersGetter parametersGetter, DisabledGetter disabledGetter) : base(null) {
        Type = type;
        Title = title;
        Description = description;
        Image = String.Empty;
        this._asyncAction = asyncAction;
        this._parametersGetter = parametersGetter;
        this._disabledGetter = disabledGetter;
    }

    
    public GeneratedCustomActivity(string type, string title, string description, CustomActivitySyncAction asyncAction, ParametersGetter parametersGetter, DisabledGetter disabledGetter) : base(null) {
        Type = type;
        Title = title;
        Description = description;
        Image = String.Empty;
        this._syncAction = asyncAction;
        this._parametersGetter = parametersGetter;
        this._disabledGetter = disabledGetter;
    }

    public override bool Disabled
    {
        get => _disabledGetter?.Invoke() ?? false;
        // The setter ignores its value; Disabled always reflects the getter, or false without one.
        set { }
    }

    public override List<CodeActionParameterDefinition> Parameters
    {
        get
        {
            var list = new List<CodeActionParameterDefinition>();
            try
            {
                list.AddRange(base.Parameters);
                list.AddRange(_parametersGetter?.Invoke() ?? new List<CodeActionParameterDefinition>());
            }
            catch (Exception e)
            {
                // A throwing getter does not break loading: whatever was added before the failure
                // stays, and an "__error" entry of type Error carries the exception text. Example:
                // base yields two definitions and the getter throws, so the list holds those two
                // plus the error entry.
                list.Add(new CodeActionParameterDefinition
                {
                    Title = e.GetType().Name + " thrown when loading this custom activity",
                    Name = "__error",
                    Type = ParameterType.Error,
                    IsRequired = false,
                    DefaultValue = e.ToString()
                });
            }

            return list;
        }
        set{}
    }
    
    public override BaseTemplate BaseTemplate => BaseTemplate.JsonForm;

    public override Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
        if (_asyncAction != null)
        {
            return _asyncAction.Invoke(runtime, processInstance, parameters, token);
        }
     
        // With no async action, the sync one runs to completion here; if neither was given,
        // nothing runs.
        _syncAction?.Invoke(runtime, processInstance, parameters);
        return Task.CompletedTask;

    }

    public override Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
        return Task.CompletedTask;
    }
}
