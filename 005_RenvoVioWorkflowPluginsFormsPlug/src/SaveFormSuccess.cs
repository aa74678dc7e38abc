using System.Collections.Immutable;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    /// <summary>
    /// Represents success saving of form.
    /// </summary>
    /// <param name="Data">The data.</param>
    public record SaveFormSuccess(ImmutableDictionary<string, object> Data);
}
