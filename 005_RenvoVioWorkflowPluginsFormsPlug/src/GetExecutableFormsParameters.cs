/*
 * Adds a culture to the shared form-access parameters; it starts null unless set.
 */
using System.Globalization;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record GetExecutableFormsParameters : AccessFormParameters
{
    public CultureInfo Culture { get; init; } = null!;
}
