/*
 * Holds a directed graph of named edges with a settable initial node. Nodes are not stored but
 * derived from the edges, and removing an edge also detaches it from both of its endpoint nodes.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class SchemeGraph
    {
        private readonly Dictionary<string, SchemeGraphEdge> _edges;

        public SchemeGraph(SchemeGraphNode initialNode, IEnumerable<SchemeGraphEdge> edges)
        {
            // Edge names must be unique; ToDictionary throws on a duplicate.
            _edges = edges.ToDictionary(e => e.Name, e => e);
            InitialNode = initialNode;
        }

        public SchemeGraphNode InitialNode { get; private set; }

        /// <summary>
        /// Returns a new list on each call, so callers may remove edges while iterating it.
        /// </summary>
        public List<SchemeGraphEdge> Edges
        {
            get { return _edges.Values.ToList(); }
        }

        public void ChangeStartNode(SchemeGraphNode newStartNode)
        {
            InitialNode = newStartNode;
        }

        public void RemoveEdge(string edgeName)
        {
            // Throws KeyNotFoundException for a name not in the graph.
            RemoveEdge(_edges[edgeName]);
        }

        public void RemoveEdge(SchemeGraphEdge edge)
        {
            edge.From.RemoveOutgoingEdge(edge);
            edge.To.RemoveIncomingEdge(edge);
            _edges.Remove(edge.Name);
        }

        public void RemoveEdges(IEnumerable<string> edgeNames)
        {
            foreach (var edgeName in edgeNames)
            {
                RemoveEdge(edgeName);
            }
        }

        public void RemoveEdges(IEnumerable<SchemeGraphEdge> edges)
        {
            // The sequence is copied first, so it may be a collection that RemoveEdge changes.
            foreach (var edge in edges.ToList())
            {
                RemoveEdge(edge);
            }
        }

        /// <summary>
        /// Only indexes the edge; node links are set up by the SchemeGraphEdge constructor.
        /// </summary>
        public void AddEdge(SchemeGraphEdge edge)
        {
            _edges.Add(edge.Name, edge);
        }

        public List<SchemeGraphNode> EndGateways
        {
            get
            {
                return
                    Edges.SelectMany(e => new[] {e.From, e.To}).Distinct()
                        .Where(n => n.NodeType == SchemeGraphNodeType.JoinGateway).ToList();
            }
        }

        public List<SchemeGraphNode> Nodes
        {
            get
            {
                // A node disappears once its last edge is removed; with no edges left, the initial
                // node alone is returned.
                var toReturn = Edges.SelectMany(e => new[] {e.From, e.To}).Distinct().ToList();
                return toReturn.Any() ? toReturn : new List<SchemeGraphNode>{InitialNode};
            }
        }
    }
}
