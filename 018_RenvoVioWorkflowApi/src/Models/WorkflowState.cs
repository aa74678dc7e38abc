/*
 * API-side record of a workflow state with its name, scheme code and localized name;
 * MapFromCoreModel copies these from the core runtime state, taking LocalizedName from
 * VisibleName.
 */
using System.Text.Json;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Api.Models;

internal record WorkflowState
{
    public string Name { get; init; }
    
    public string LocalizedName { get; init; }
    
    public string SchemeCode { get; init; }

    public static WorkflowState MapFromCoreModel(Core.Runtime.WorkflowState workflowState)
    {
        return new WorkflowState
        {
            Name = workflowState.Name,
            SchemeCode = workflowState.SchemeCode,
            LocalizedName = workflowState.VisibleName
        };
    }
}
