/*
 * Locates a form by key for one process and one named data parameter.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public class GetProcessFormParameters
{
    public required FormKey FormKey { get; init; }
    public required Guid ProcessId { get; init; }
    public required string DataParameterName { get; init; }
}
