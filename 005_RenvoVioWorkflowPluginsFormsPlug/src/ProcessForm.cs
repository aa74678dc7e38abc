/*
 * A form tied to one process, carrying that process's data keyed by name.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record ProcessForm : Form
{
    public required Guid ProcessId { get; init; }

    public required Dictionary<string, object> FormData { get; init; }
}
