/*
 * Adds the form data to save to the specific-form parameters.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record SaveFormParameters : GetSpecificFormParameters
{
    public required object FormData { get; init; }
}
