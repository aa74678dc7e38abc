/*
 * Describes one grouping step: the names of the edges to route through a new join, and the name
 * shared by that join and its outgoing edge.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class SchemeTransformUnit
    {
        public SchemeTransformUnit(IEnumerable<string> incomingTransitionNames, string outgoingTransitionName)
        {
            // The names are copied here, so later changes to the source sequence do not affect the
            // unit.
            IncomingTransitionNames = incomingTransitionNames.ToList();
            OutgoingTransitionName = outgoingTransitionName;
        }

        public IReadOnlyCollection<string> IncomingTransitionNames { get; }

        public string OutgoingTransitionName { get; }
    }
}
