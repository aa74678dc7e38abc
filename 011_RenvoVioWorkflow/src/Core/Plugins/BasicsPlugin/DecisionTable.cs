/*
 * Declares the decision table node type, mirroring Decision: metadata from the class name, no
 * cycle transitions, read-only outgoing transitions, no annotation saving, and empty execution
 * hooks; it differs only in names and description.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.BasicsPlugin;

public class DecisionTable : ActivityBase
{
    public DecisionTable() : base(null)
    {
    }

	public override string Type => typeof(DecisionTable).Name;

	public override string SVGTemplate
    {
        get
        {
            // Lowercasing gives "decisiontable" for both SVGTemplate and Template, with no
            // separator between the words.
            var str = typeof(DecisionTable).Name;
            return str.ToLower();
        }
    }

    /// <summary>
    /// Title is the unchanged class name, while the default Name value below is spaced as "Decision
    /// table".
    /// </summary>
    public override string Title => typeof (DecisionTable).Name;

    public override string Template
    {
        get
        {
            var str = typeof(DecisionTable).Name;
            return str.ToLower();
        }
    }

    public override string Description => "It's a decision table state.";

	public override bool AllowCycleTransition => false;

    public override bool IsOutgoingTransitionsReadonly => true;

    public override SaveToAnnotationsPolicy SaveToAnnotationsPolicy => SaveToAnnotationsPolicy.DontSave;

    /// <summary>
    /// Built fresh on each read, so edits by a caller don't leak into later reads.
    /// </summary>
    public override Dictionary<string, object> DefaultValues =>
        new()
        {
            {
                "Name",
                "Decision table"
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
    /// Completes at once; nothing is awaited or done.
    /// </summary>
    public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
           
    }
		

    public override async Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
    {
           
    }
}
