/*
 * A named directed edge that, when constructed, registers itself in its target's incoming edges
 * and its source's outgoing edges.
 */
namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class SchemeGraphEdge
    {
        public SchemeGraphEdge(string name, SchemeGraphNode @from, SchemeGraphNode to)
        {
            Name = name;
            From = from;
            To = to;

            to.AddIncomingEdge(this);
            from.AddOutgoingEdge(this);
        }

        public string Name { get; private set; }
        public SchemeGraphNode From { get; set; }
        public SchemeGraphNode To { get; set; }
    }
}
