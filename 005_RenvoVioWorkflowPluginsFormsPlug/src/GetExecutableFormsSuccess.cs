/*
 * Wraps the immutable list of executable forms returned on success.
 */
using System.Collections.Immutable;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record GetExecutableFormsSuccess(ImmutableList<ExecutableForm> Forms);
