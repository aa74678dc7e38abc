/*
 * Identifies one form by its key, with an optional tenant id.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public class GetFormParameters
{
    public required FormKey FormKey { get; init; }
    public string? TenantId { get; init; }
}
