/*
 * Pairs form settings with the name of the activity they belong to.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

internal class ProcessParameterForm
{
    public required FormSettings FormSettings {get; init; }
    public required string ActivityName {get; init; }
}
