/*
 * Exposes what both activity builders share: the ActivityDefinition being edited and its outgoing
 * and incoming transitions.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IBaseActivityBuilder : IProcessDefinitionBuilder
    {
        ActivityDefinition Activity { get; }
        IEnumerable<TransitionDefinition> OutgoingTransitions { get; }
        IEnumerable<TransitionDefinition> IncomingTransitions { get; }
    }
}
