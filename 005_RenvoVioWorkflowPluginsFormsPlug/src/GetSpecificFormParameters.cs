/*
 * Extends the form access parameters with the required key of one form.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record GetSpecificFormParameters : AccessFormParameters
{
    public required FormKey FormKey { get; init; }
}
