/*
 * Classifies the parallel gateways of a process definition as splits or joins, and returns the
 * patched definition. Gateways that are both are rewritten into a join and a split linked by a
 * BPMNMerge transition. ExecuteAsync makes one pass over the activities, edits the definition
 * through a single ProcessDefinitionBuilder, and collects gateway names in two sets. If any join
 * was found, those sets drive ProcessDefinitionConverter into a SchemeGraph, which
 * SchemeGraphMethods reduces and turns into a transform; ApplyTransform then adds one extra merge
 * gateway per transform unit. Subprocess markup runs last, and any exception from this graph phase
 * becomes a failed result rather than escaping.
 */
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    internal class ParallelGatewayBuildStep : BuildStep
    {
        public override string Name
        {
            get { return "ParallelGatewayBuildStep"; }
        }

        public override Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition)
        {
            // The scheme graph is rooted at the initial activity, so a definition without one is
            // rejected before any editing.
            if (processDefinition.InitialActivity is null)
            {
                return Task.FromResult(BuildStepResult.Fail("Initial activity is not defined"));
            }

            var splitGateways = new HashSet<string>();
            var joinGateways = new HashSet<string>();
            var processDefinitionBuilder = ProcessDefinitionBuilder.WithProcessDefinition(processDefinition);

            foreach (var activity in processDefinition.Activities)
            {
                if (activity.IsParallelGateway())
                {
                    var outgoingTransitionDefinitions = processDefinition.Transitions.Where(t => t.From == activity).ToList();
                    // Implicit gateways are only recorded as splits, and only when all outgoing
                    // transitions start subprocess forks; otherwise they stay out of both sets and
                    // are typed later from their transitions.
                    if (activity.IsImplicitParallelGateway())
                    {
                        if (outgoingTransitionDefinitions.All(t => t.IsFork && t.SubprocessInOutDefinition == SubprocessInOutDefinition.Start))
                        {
                            splitGateways.Add(activity.Name);
                        }
                        continue;
                    }

                    // Order matters: exactly one incoming transition makes a split whatever the
                    // outgoing count. Example: 1 in, 3 out is a split; 2 in, 0 out and 0 in, 0 out
                    // are both joins.
                    var incomingTransitionDefinitions = processDefinition.Transitions.Where(t => t.To == activity).ToList();
                    if (incomingTransitionDefinitions.Count == 1)
                    {
                        splitGateways.Add(activity.Name);
                    }
                    else if (outgoingTransitionDefinitions.Count == 0)
                    {
                        joinGateways.Add(activity.Name);
                    }
                    else
                    {
                        // Incoming count here is 0 or at least 2; an empty incoming list passes
                        // this check.
                        if (!incomingTransitionDefinitions.All(t => t.IsFork && t.SubprocessInOutDefinition != SubprocessInOutDefinition.Auto))
                        {
                            return Task.FromResult(
                                BuildStepResult.Fail("Activity with the name '" + activity.Name + "' has incorrect incoming transitions"));
                        }

                        if (outgoingTransitionDefinitions.Count == 1)
                            //Если входящие переходы идут из сабпроцесса, а исходящий с сабпроцессом
                        {
                            // A gateway with many inputs and one output stays a single activity
                            // recorded as a join; the outgoing transition must be auto-triggered,
                            // and its conditions are replaced by BPMNMerge.
                            var outgoingtransition = outgoingTransitionDefinitions.Single();

                            if (outgoingtransition.Trigger.Type != TriggerType.Auto)
                            {
                                return Task.FromResult(
                                    BuildStepResult.Fail("Activity with the name '" + activity.Name +
                                                         "' has incorrect outgoing transitions. Only auto trigger is allowed"));
                            }

                            //Это пересылающая связь, патчим + делаем ее фиктивной
                            processDefinitionBuilder.UpdateTransition(outgoingtransition.Name).Conditional().DeleteConditionsAndExpressions()
                                .CreateCondition("BPMNMerge");
                            joinGateways.Add(activity.Name);
                        }
                        else
                        {
                            // Finalize forks are rejected on the outgoing side of a combined
                            // join/split gateway.
                            if (!outgoingTransitionDefinitions.All(t => t.IsFork && t.SubprocessInOutDefinition != SubprocessInOutDefinition.Finalize))
                            {
                                return Task.FromResult(
                                    BuildStepResult.Fail("Activity with the name '" + activity.Name + "' has incorrect outgoing transitions"));
                            }

                            //BPMN-шные гейтвеи могут быть и joinами, и  splitами одновременно
                            //Движок поддерживает только одну сущность в пределах одной активности

                            var activityName = activity.Name;

                            //Patch current gateway
                            var newActivity = activity.Clone();

                            // Example: gateway G with two incoming and two outgoing forks becomes
                            // G_join (the original activity, renamed) and G_split (a clone). Both
                            // outgoing transitions are moved to start from G_split, and a new
                            // transition named by a fresh GUID and conditioned on BPMNMerge links
                            // G_join to G_split. The GUID only keeps that transition name
                            // distinct.
                            Guid tempGuid = Guid.NewGuid();
                            processDefinitionBuilder.UpdateActivity(activity.Name)
                                .Name(activityName + "_join").Ref(out var _tempActivity)
                                .AddActivity(newActivity).Name(activityName + "_split");

                            foreach (var tr in outgoingTransitionDefinitions)
                            {
                                processDefinitionBuilder.UpdateTransition(tr.Name).From(newActivity);
                            }

                            processDefinitionBuilder.CreateTransition(tempGuid.ToString(), _tempActivity, newActivity).Conditional()
                                .CreateCondition("BPMNMerge");

                            joinGateways.Add(activity.Name);
                            splitGateways.Add(newActivity.Name);
                        }
                    }
                }
            }

            try
            {
                // Without a join there is nothing to merge, so the graph conversion and transform
                // are skipped and only subprocess markup runs.
                if (joinGateways.Any())
                {
                    // The converter reads the builder's definition, so it sees the gateways and
                    // transitions added above.
                    var schemeGraph = ProcessDefinitionConverter.ConvertToSchemeGraph(processDefinitionBuilder.ProcessDefinition, splitGateways, joinGateways);
                    SchemeGraphMethods.ReduceToOnlyParallelNodes(schemeGraph);
                    var transform = SchemeGraphMethods.SqueezeTransform(schemeGraph);
                    ApplyTransform(processDefinitionBuilder, transform);
                }

                SubprocessUtils.MarkupSubprocesses(processDefinitionBuilder.ProcessDefinition);
            }
            catch (Exception ex)
            {
                return Task.FromResult(BuildStepResult.Fail(ex.Message));
            }

            return Task.FromResult(BuildStepResult.Success(processDefinitionBuilder.ProcessDefinition));
        }

        /// <summary>
        /// Drains the transform's queue in order. For each unit it adds an AdditionalMergeGateway_N
        /// activity that gathers the unit's incoming transitions, plus a ParallelFinalize merge
        /// transition from that activity to their common target.
        /// </summary>
        private static void ApplyTransform(IProcessDefinitionBuilder builder, SchemeTransform transform)
        {
            Queue<SchemeTransformUnit> queue = transform.TransformQueue;

            // Maps a unit's outgoing transition name to the merge transition created for it, so
            // later units that list that name are resolved to the merge transition instead.
            Dictionary<string, string> outgoingTransitionToMergeTransition = new Dictionary<string, string>(); //  [outgoindTransitionName, mergeTransitionName]

            var index = 0;
            while (queue.Count > 0)
            {
                var unit = queue.Dequeue();

                var modifiedTransitionsNames = new List<string>();
                foreach (var incomingTransitionName in unit.IncomingTransitionNames)
                {
                    if (outgoingTransitionToMergeTransition.TryGetValue(incomingTransitionName, out var mergeTransitionName))
                    {
                        modifiedTransitionsNames.Add(mergeTransitionName);
                    }
                    else
                    {
                        modifiedTransitionsNames.Add(incomingTransitionName);
                    }
                }

                var modifiedTransitions = builder.ProcessDefinition.Transitions.Where(t => modifiedTransitionsNames.Contains(t.Name)).ToList();
                // All resolved transitions must share one target. An empty set makes First throw;
                // like the explicit exception below, it reaches the catch in ExecuteAsync and
                // becomes a failed result.
                var destinationActivity = modifiedTransitions.First().To;

                if (modifiedTransitions.Any(t => t.To != destinationActivity))
                {
                    throw new Exception("This case is not possible. All transitions should go to the same activity. " +
                                        $"There are following activities are found: {string.Join(", ", modifiedTransitions.Select(t => $"'{t.To.Name}'").Distinct())}.");
                }

                // Example: for the first unit, with the target at designer X "300" and Y "120",
                // this creates AdditionalMergeGateway_0 at X 250, Y 120 and a transition
                // AdditionalMergeGateway_0_merge into the target. Coordinates go through
                // int.Parse, so non-integer designer values throw.
                builder.CreateActivity($"AdditionalMergeGateway_{index}")
                    .DisableParametersPersistence()
                    .DisableTransitionHistoryPersistence()
                    .CustomType("BpmnParallelGateway")
                    .SetX(int.Parse(destinationActivity.DesignerSettings.X) - 50)
                    .SetY(int.Parse(destinationActivity.DesignerSettings.Y))
                    .Ref(out var intersectionActivity);

                builder.CreateTransition($"{intersectionActivity.Name}_merge", intersectionActivity, destinationActivity)
                    .ParallelFinalize()
                    .Conditional()
                    .CreateCondition("BPMNMerge")
                    .Ref(out var mergeTransition);

                outgoingTransitionToMergeTransition.Add(unit.OutgoingTransitionName, mergeTransition.Name);

                // Redirecting happens after the merge transition exists, so the target loses these
                // inputs and gains the single merge transition instead.
                foreach (var transition in modifiedTransitions)
                {
                    builder.UpdateTransition(transition).To(intersectionActivity);
                }

                index++;
            }
        }
    }
}
