/*
 * Turns a process definition, plus the gateway name sets found by ParallelGatewayBuildStep, into a
 * SchemeGraph. Each transition not flagged MergeViaSetState becomes an edge with the same name.
 * Each activity touched by such a transition becomes one node, typed on first sight by
 * GetNodeType.
 */
using RenvoVio.Workflow.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal static class ProcessDefinitionConverter
    {
        public static SchemeGraph ConvertToSchemeGraph(ProcessDefinition processDefinition, HashSet<string> splitGateways, HashSet<string> joinGateways)
        {
            var allNodes = new Dictionary<string, SchemeGraphNode>();
            var allEdges = new List<SchemeGraphEdge>();

            // Transitions flagged MergeViaSetState are left out, both as edges and when
            // GetNodeType looks for fork transitions.
            var transitionDefinitionsWithoutCreateSubprocessState = processDefinition.Transitions.Where(t => !t.MergeViaSetState).ToList();
            
            foreach (var transitionDefinition in transitionDefinitionsWithoutCreateSubprocessState)
            {
                // Nodes are keyed by activity name, so an activity reached by many transitions is
                // created and typed once, and the edge constructor attaches each edge to that
                // shared node.
                if (!allNodes.TryGetValue(transitionDefinition.From.Name, out var from))
                {
                    SchemeGraphNodeType fromNodeType = GetNodeType(transitionDefinition.From, transitionDefinitionsWithoutCreateSubprocessState, splitGateways, joinGateways);
                    from = new SchemeGraphNode(transitionDefinition.From.Name, fromNodeType);                  
                    allNodes.Add(from.Name, from);
                }

                if (!allNodes.TryGetValue(transitionDefinition.To.Name, out var to))
                {
                    SchemeGraphNodeType toNodeType = GetNodeType(transitionDefinition.To, transitionDefinitionsWithoutCreateSubprocessState, splitGateways, joinGateways);
                    to = new SchemeGraphNode(transitionDefinition.To.Name, toNodeType);                    
                    allNodes.Add(to.Name, to);
                }

                allEdges.Add(new SchemeGraphEdge(transitionDefinition.Name, from, to));
            }

            // An initial activity with no remaining transitions still gets an Ordinary node that
            // belongs to no edge; SchemeGraph.Nodes falls back to it when the edge list is empty.
            if (!allNodes.TryGetValue(processDefinition.InitialActivity.Name, out var initialNode))
            {
                initialNode = new SchemeGraphNode(processDefinition.InitialActivity.Name, SchemeGraphNodeType.Ordinary);
            }

            SchemeGraph toReturn = new SchemeGraph(initialNode, allEdges);
            return toReturn;
        }

        /// <summary>
        /// The first match wins, so a name in both sets is typed as a split. Outside the sets, an
        /// activity that starts a Start fork or receives a Finalize fork is typed
        /// WorkflowEngineParallel; everything else is Ordinary.
        /// </summary>
        private static SchemeGraphNodeType GetNodeType(ActivityDefinition activity, List<TransitionDefinition> transitionDefinitions, HashSet<string> splitGateways, HashSet<string> joinGateways)
        {
            //Все ParallelGateway-и должны быть класссифицированы по шагу ParallelGatewayBuildStep
            if (splitGateways.Contains(activity.Name))
            {
                return SchemeGraphNodeType.SplitGateway;
            }

            if (joinGateways.Contains(activity.Name))
            {
                return SchemeGraphNodeType.JoinGateway;
            }

            if (transitionDefinitions.Any(t => t.IsFork && 
                                               ((t.From == activity && t.SubprocessInOutDefinition == SubprocessInOutDefinition.Start) || 
                                                (t.To == activity && t.SubprocessInOutDefinition == SubprocessInOutDefinition.Finalize))))
            {
                return SchemeGraphNodeType.WorkflowEngineParallel;
            }

            return SchemeGraphNodeType.Ordinary;
        }
    }
}
