/*
 * Holds the settings for showing one form. BuilderExtensions writes these values into activity
 * annotations, and AssociatedCommands starts as an empty list while a null FormVersion is left
 * out.
 */
using System.Collections.Generic;

using System.Runtime.CompilerServices;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public class FormSettings
    {
        public List<AssociatedCommand> AssociatedCommands { get; init; } = new List<AssociatedCommand>();

        public required string FormName { get; init; }

        public int? FormVersion { get; init; }

        public required string InParameterName { get; init; }

        public required string DraftParameterName { get; init; }

        public required string OutParameterName { get; init; }
    }
}
