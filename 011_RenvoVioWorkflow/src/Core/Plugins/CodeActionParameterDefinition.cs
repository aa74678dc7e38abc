/*
 * Callback types that return a code action parameter list or a disabled flag on demand.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Plugins
{
    public delegate List<Model.CodeActionParameterDefinition> ParametersGetter();

    public delegate bool DisabledGetter();
}
