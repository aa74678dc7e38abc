/*
 * Extends ProcessForm with a required save flag and the commands the form offers, which default to
 * an empty list.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

using System.Runtime.CompilerServices;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
	public record ExecutableForm : ProcessForm
    {
        public required bool AllowSave { get; init; }

        public ImmutableList<FormCommand> Commands { get; init; } = ImmutableList<FormCommand>.Empty;
    }
}
