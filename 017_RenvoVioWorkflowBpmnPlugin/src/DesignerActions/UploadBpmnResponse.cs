/*
 * Carries the import log text and, when it was saved, the main scheme definition.
 */
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.BpmnPlugin.DesignerActions;

public class UploadBpmnResponse
{
    public required string ResultLog { get; init; }

    public ProcessDefinition? MainProcessScheme { get; init; }
}
