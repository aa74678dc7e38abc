/*
 * Collapses a workflow scheme graph to its gateway structure and works out the join gateways that
 * make its parallel blocks nest. ReduceToOnlyParallelNodes merges Ordinary nodes into their
 * neighbours by contracting the edges between them. SqueezeTransform then repeats three steps.
 * ReduceCorrectJoins cuts out split and join pairs linked only by direct branches, GetTransforms
 * proposes grouping units, and ApplyTransform inserts a join for each unit. The applied units are
 * gathered into one SchemeTransform and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal static class SchemeGraphMethods
    {
        public static void ReduceToOnlyParallelNodes(this SchemeGraph schemeGraph)
        {
            // The set of edges is fixed here, but the filters below re-read each edge's current
            // endpoints, which contractions move.
            var edges = schemeGraph.Edges.Where(e => e.From.NodeType == SchemeGraphNodeType.Ordinary ||
                                                     e.To.NodeType == SchemeGraphNodeType.Ordinary).ToList();

            while (schemeGraph.Nodes.Any(n => n.NodeType == SchemeGraphNodeType.Ordinary))
            {
                var count = schemeGraph.Nodes.Count;

                // Edges into a join gateway wait for the second pass, so an ordinary node is first
                // folded into a non-join neighbour where it has one.
                foreach (var edge in edges.Where(e => e.To.NodeType != SchemeGraphNodeType.JoinGateway).ToList())
                {
                    ReduceEdgeIfOrdinary(schemeGraph, edge);
                }

                foreach (var edge in edges.Where(e => e.From.NodeType == SchemeGraphNodeType.Ordinary ||
                                                      e.To.NodeType == SchemeGraphNodeType.Ordinary).ToList())
                {
                    ReduceEdgeIfOrdinary(schemeGraph, edge);
                }

                var count2 = schemeGraph.Nodes.Count;
                // If a round removed no node, the remaining ordinary nodes cannot be contracted,
                // so the loop stops instead of spinning forever.
                if (count == count2)
                    break;
            }
        }

        /// <summary>
        /// Contracts one edge: the ordinary endpoint's other edges move to the opposite endpoint,
        /// the edge itself is dropped, and the start node follows if it was the ordinary one.
        /// </summary>
        private static void ReduceEdgeIfOrdinary(this SchemeGraph schemeGraph, SchemeGraphEdge edge)
        {
            // A self-loop left by earlier contractions has nothing to merge, so it is only
            // removed.
            if (edge.From == edge.To)
            {
                schemeGraph.RemoveEdge(edge);
            }
            else if (edge.From.NodeType == SchemeGraphNodeType.Ordinary)
            {
                // For A -> X -> B contracted on X->B, the edge A->X is retargeted to become A->B,
                // and X's other outgoing edges now leave B.
                edge.To.AddIncomingEdges(edge.From.IncomingEdges);
                edge.To.AddOutgoingEdges(edge.From.OutgoingEdges.Where(e => e != edge));
                schemeGraph.RemoveEdge(edge);
                if (edge.From == schemeGraph.InitialNode)
                    schemeGraph.ChangeStartNode(edge.To);
            }
            else if (edge.To.NodeType == SchemeGraphNodeType.Ordinary)
            {
                edge.From.AddIncomingEdges(edge.To.IncomingEdges.Where(e => e != edge));
                edge.From.AddOutgoingEdges(edge.To.OutgoingEdges);
                schemeGraph.RemoveEdge(edge);
                if (edge.To == schemeGraph.InitialNode)
                    schemeGraph.ChangeStartNode(edge.From);
            }
        }

        public static SchemeTransform SqueezeTransform(this SchemeGraph schemeGraph)
        {
            var generalTransform = new SchemeTransform();
            // Bounded by the starting node count so the loop always ends; it stops early once a
            // round yields no unit.
            for (int count = schemeGraph.Nodes.Count; count > 0; count--)
            {
                schemeGraph.ReduceCorrectJoins();

                SchemeTransform transform = schemeGraph.GetTransforms();
                if (transform.Count == 0)
                    break;

                // ApplyTransform drains a copy of the queue, so the units are still in transform
                // when Merge reads them.
                schemeGraph.ApplyTransform(transform);
                generalTransform.Merge(transform);
            }

            return generalTransform;
        }

        /// <summary>
        /// Removes empty parallel blocks. These are joins whose incoming edges all come from one
        /// split or WorkflowEngineParallel node whose outgoing edges all go straight to that join.
        /// </summary>
        public static void ReduceCorrectJoins(this SchemeGraph schemeGraph)
        {
            foreach (SchemeGraphNode joinGateway in schemeGraph.EndGateways)
            {
                if (joinGateway.OutgoingEdges.Skip(1).Any())
                    continue;

                SchemeGraphNode dest = joinGateway.OutgoingEdges.SingleOrDefault()?.To;

                SchemeGraphNode splitGateway = joinGateway.IncomingEdges
                    .FirstOrDefault(e => e.From.NodeType == SchemeGraphNodeType.SplitGateway ||
                                         e.From.NodeType == SchemeGraphNodeType.WorkflowEngineParallel)?.From;

                // For example, split S with two edges to J and one to another node C fails the
                // last check and is kept.
                if (splitGateway == null ||
                    !joinGateway.IncomingEdges.All(e => e.From == splitGateway) ||
                    !splitGateway.OutgoingEdges.All(e => e.To == joinGateway))
                    continue;

                // SingleOrDefault throws if the split has more than one incoming edge.
                SchemeGraphEdge toRemove = splitGateway.IncomingEdges.SingleOrDefault();
                schemeGraph.RemoveEdges(joinGateway.IncomingEdges);

                if (dest == null)
                {
                    if (toRemove == null)
                        continue;

                    schemeGraph.RemoveEdge(toRemove);
                    continue;
                }

                // A split with no predecessor loses the join's outgoing edge instead; if the split
                // was the start node, dest becomes the start.
                if (toRemove == null)
                {
                    schemeGraph.RemoveEdge(joinGateway.OutgoingEdges.Single());
                    if (schemeGraph.InitialNode == splitGateway)
                        schemeGraph.ChangeStartNode(dest);

                    continue;
                }

                // Example: A -> S, two edges S -> J, J -> B. The branch edges and A->S are
                // removed, and J->B keeps its name but now starts at A, giving A -> B.
                schemeGraph.RemoveEdge(toRemove);
                SchemeGraphEdge newEdge = dest.IncomingEdges.Single(e => e.From == joinGateway);
                toRemove.From.AddOutgoingEdge(newEdge);
            }
        }

        /// <summary>
        /// Emits one unit for each source that sends more than one edge into a join with at least
        /// two sources, but only if every edge leaving that source ends at this join.
        /// </summary>
        public static SchemeTransform GetTransforms(this SchemeGraph schemeGraph)
        {
            var transform = new SchemeTransform();
            foreach (SchemeGraphNode joinGateway in schemeGraph.EndGateways)
            {
                // Example: join J fed by p1 and p2 from P and q1 from Q gives two groups; if all
                // of P's edges end at J, the unit is {p1, p2} with a new GUID name.
                List<IGrouping<SchemeGraphNode, SchemeGraphEdge>> groups = joinGateway.IncomingEdges.GroupBy(e => e.From).ToList();
                if (groups.Count < 2)
                    continue;

                foreach (IGrouping<SchemeGraphNode, SchemeGraphEdge> @group in
                    groups.Where(g => g.Count() > 1).ToList())
                {
                    if (@group.First().From.OutgoingEdges.Any(e => e.To != joinGateway))
                        continue;

                    var transformUnit = new SchemeTransformUnit(@group.Select(e => e.Name), Guid.NewGuid().ToString());
                    transform.EnqueueTransform(transformUnit);
                }
            }

            return transform;
        }

        /// <summary>
        /// For each unit, puts a new JoinGateway, named by the unit's outgoing name, between the
        /// grouped edges and their shared destination, then links it onward by a new edge of the
        /// same name.
        /// </summary>
        public static void ApplyTransform(this SchemeGraph schemeGraph, SchemeTransform transform)
        {
            Queue<SchemeTransformUnit> transformQueue = transform.TransformQueue;
            while (transformQueue.Count > 0)
            {
                SchemeTransformUnit transformUnit = transformQueue.Dequeue();

                var joinEdges = schemeGraph.Edges
                    .Where(e => transformUnit.IncomingTransitionNames.Contains(e.Name))
                    .ToList();

                // Edges are looked up by name across the whole graph; if they do not share exactly
                // one destination, the step fails with an exception.
                if (joinEdges.Select(e => e.To).Distinct().Count() != 1)
                    throw new Exception("It is not join edges with different destinations. ApplyTransform step failed.");

                SchemeGraphNode dest = joinEdges.First().To;
                var newNode = new SchemeGraphNode(transformUnit.OutgoingTransitionName, SchemeGraphNodeType.JoinGateway);
                foreach (SchemeGraphEdge edge in joinEdges)
                {
                    newNode.AddIncomingEdge(edge);
                }

                var outgoingEdge = new SchemeGraphEdge(transformUnit.OutgoingTransitionName, newNode, dest);
                schemeGraph.AddEdge(outgoingEdge);
            }
        }
    }
}
