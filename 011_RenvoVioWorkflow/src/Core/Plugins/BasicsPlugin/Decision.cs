/*
 * Declares the decision node type for workflow schemes: fixed metadata taken from the class name,
 * no cycle transitions, read-only outgoing transitions, nothing saved to annotations, and
 * execution hooks that do nothing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.BasicsPlugin;

public class Decision : ActivityBase
{
    public Decision() : base(null)
    {
    }

	public override string Type => typeof(Decision).Name;

	/// <summary>
	/// Lowercasing the class name gives "decision", the value used for both SVGTemplate and
	/// Template.
	/// </summary>
	public override string SVGTemplate
    {
        get
        {
            var str = typeof (Decision).Name;
            return str.ToLower();
        }
    }

    public override string Template
    {
        get
        {
            var str = typeof (Decision).Name;
            return str.ToLower();
        }
    }

    public override string Title => typeof(Decision).Name;

    public override string Description => "It's a decision state.";

	public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.DontSave;

    /// <summary>
    /// A new dictionary is built on every read, so a caller changing it never alters the defaults
    /// seen by others.
    /// </summary>
    public override Dictionary<string, object> DefaultValues =>
        new()
        {
            {
                "Name",
                "Decision"
            },
            {
                "IsAutoSchemeUpdate",
                false
            },
            {
                "IsForSetState",
                false
            },
            {
                "State",
                string.Empty
            }
        };


    /// <summary>
    /// Both hooks have empty bodies; being async, each returns an already completed task.
    /// </summary>
    public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
           
    }

    public override async Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
           
    }
}
