using System.Collections.Immutable;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    /// <summary>
    /// Represents a validation error.
    /// </summary>
    /// <param name="Errors">The errors.</param>
    public record ValidationError(ImmutableDictionary<string, object> Errors);
}
