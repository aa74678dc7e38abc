/*
 * Wraps an asynchronous condition delegate as a FormBase so it can be listed and run as a form.
 * Create turns an enum value into a name used as both type and title. Disabled comes from an
 * optional provider. Parameters is rebuilt on every read from the base list plus a supplied
 * formats function, and both setters throw. Execution forwards to the delegate, while
 * pre-execution does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.Activity.Helper;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins.Activity;

public sealed class FormBaseFromConditionAsync : FormBase
{
    private Func<List<CodeActionParameterDefinition>> _getFormatsFunc;
    private readonly IDisableProvider _disableProvider;

    public override bool Disabled
    {
        // A null provider means the form is never disabled.
        get => _disableProvider != null && _disableProvider.Disabled;
        set => throw new NotImplementedException();
    }

    public static FormBase Create<TEnum>(TEnum conditionName, string template,
        ConditionAsyncDelegate actionAsync, Func<List<CodeActionParameterDefinition>> formats,
        IDisableProvider disableProvider) where TEnum : struct
    {
        var name = conditionName.GetName();
        return new FormBaseFromConditionAsync(name, 
            name, 
            template, 
            actionAsync, 
            formats, 
            disableProvider);
    }


    internal FormBaseFromConditionAsync(
        string type,
        string title,
        string template,
        ConditionAsyncDelegate actionAsync,
        Func<List<CodeActionParameterDefinition>> formats,
        IDisableProvider disableProvider)
    {
        Type = type;
        Title = title;
        Template = template;
        ConditionAsync = actionAsync;
        _disableProvider = disableProvider;
        _getFormatsFunc = formats;
    }

    private ConditionAsyncDelegate ConditionAsync { get; }

    /// <summary>
    /// Each read returns a new list, so changes made to the returned list are not kept.
    /// base.Parameters stays FormBase's initial empty list, since nothing here assigns it.
    /// </summary>
    public override List<CodeActionParameterDefinition> Parameters
    {
        get
        {
            var result = new List<CodeActionParameterDefinition>();
            result.AddRange(base.Parameters);
            // The formats function is called on every read, so it can reflect current state.
            // Without one, no extra parameters are added.
            var formats = _getFormatsFunc != null ? _getFormatsFunc() : new List<CodeActionParameterDefinition>();
            result.AddRange(formats);

            return result;
        }
        set => throw new NotImplementedException();
    }

    public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance,
        Dictionary<string, string> parameters, CancellationToken token)
    {
        // The delegate takes the process instance before the runtime, the reverse of this method's
        // parameter order.
        await ConditionAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
    }

    public override async Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance,
        Dictionary<string, string> parameters, CancellationToken token)
    {
        //Do Nothing
    }
}
