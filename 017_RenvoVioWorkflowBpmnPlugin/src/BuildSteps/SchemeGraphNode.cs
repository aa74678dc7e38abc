/*
 * Represents a graph vertex with a name, a type, and its incoming and outgoing edges, each kept in
 * a dictionary keyed by edge name. Adding an edge that currently belongs to another node first
 * detaches it there and rewrites its endpoint. This keeps both nodes in step with where the edge
 * now points.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class SchemeGraphNode
    {
        public SchemeGraphNode(string name, SchemeGraphNodeType nodeType)
        {
            Name = name;
            NodeType = nodeType;
        }

        public string Name { get; private set; }

        public SchemeGraphNodeType NodeType { get; private set; }

        public IReadOnlyCollection<SchemeGraphEdge> IncomingEdges => _incomingEdges.Values;

        public IReadOnlyCollection<SchemeGraphEdge> OutgoingEdges => _outgoingEdges.Values;

        public void AddIncomingEdges(IEnumerable<SchemeGraphEdge> edges)
        {
            // The input is copied first because it is often another node's edge collection, which
            // AddIncomingEdge changes while detaching each edge; enumerating it live would throw.
            IEnumerable<SchemeGraphEdge> list = edges.ToList();
            foreach (SchemeGraphEdge edge in list)
            {
                AddIncomingEdge(edge);
            }
        }

        public void AddIncomingEdge(SchemeGraphEdge edge)
        {
            if (edge.To != this)
            {
                edge.To.RemoveIncomingEdge(edge);
                edge.To = this;
            }

            // Dictionary.Add throws if this node already holds an incoming edge of the same name,
            // including this very edge.
            _incomingEdges.Add(edge.Name, edge);
        }

        public void AddOutgoingEdges(IEnumerable<SchemeGraphEdge> edges)
        {
            IEnumerable<SchemeGraphEdge> list = edges.ToList();
            foreach (SchemeGraphEdge edge in list)
            {
                AddOutgoingEdge(edge);
            }
        }

        public void AddOutgoingEdge(SchemeGraphEdge edge)
        {
            if (edge.From != this)
            {
                edge.From.RemoveOutgoingEdge(edge);
                edge.From = this;
            }

            _outgoingEdges.Add(edge.Name, edge);
        }

        public void RemoveIncomingEdge(SchemeGraphEdge edge)
        {
            // Only this node forgets the edge; the edge's own To is left unchanged.
            _incomingEdges.Remove(edge.Name);
        }

        public void RemoveOutgoingEdge(SchemeGraphEdge edge)
        {
            _outgoingEdges.Remove(edge.Name);
        }

        private readonly Dictionary<string, SchemeGraphEdge> _incomingEdges = new Dictionary<string, SchemeGraphEdge>();
        private readonly Dictionary<string, SchemeGraphEdge> _outgoingEdges = new Dictionary<string, SchemeGraphEdge>();
    }

    /// <summary>
    /// Ordinary nodes are what ReduceToOnlyParallelNodes contracts away, and ReduceCorrectJoins
    /// accepts WorkflowEngineParallel as a split.
    /// </summary>
    internal enum SchemeGraphNodeType
    {
        SplitGateway,
        JoinGateway,
        Ordinary,
        WorkflowEngineParallel
    }
}
