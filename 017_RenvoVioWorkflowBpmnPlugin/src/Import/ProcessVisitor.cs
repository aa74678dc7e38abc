/*
 * Converts a BPMN process and its nested subprocesses into workflow process definitions, returning
 * one ConvertedProcess per converted process. ConvertFlow builds each definition by passing flow
 * elements to the two visitors supplied through Init. Artifacts only add issues, and designer
 * coordinates come from the document's first diagram, shifted by the shape of the owning
 * participant or subprocess. Each subprocess with flow elements becomes its own definition,
 * recursively; it is inlined, and if it has two or more final activities they are routed through a
 * generated merge activity into one generated final activity. Init must run before any conversion,
 * or ConvertFlow throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class ProcessVisitor : BaseVisitor
    {
        /// <summary>
        /// Both visitors stay null until Init assigns them; ConvertFlow refuses to run while either
        /// is null.
        /// </summary>
        private FlowElementVisitor _flowElementVisitor;
        private SequenceFlowVisitor _sequenceFlowVisitor;

        /// <summary>
        /// Must be called before ConvertProcess or ConvertSubprocess, since every conversion path
        /// goes through ConvertFlow.
        /// </summary>
        internal void Init(FlowElementVisitor flowElementVisitor, SequenceFlowVisitor sequenceFlowVisitor)
        {
            _flowElementVisitor = flowElementVisitor;
            _sequenceFlowVisitor = sequenceFlowVisitor;
        }

        [NotNull]
        [ItemNotNull]
        public virtual List<ConvertedProcess> ConvertProcess(
            [NotNull] TProcess process,
            [NotNull] TDefinitions document,
            [NotNull] ProcessNameStrategy processNameStrategy = ProcessNameStrategy.NameOrId)
        {
            var list = new List<ConvertedProcess>();

            // Only the first diagram is used for coordinates; any later diagrams in the document
            // are ignored.
            var diagram = document.BpmnDiagram.FirstOrDefault();

            var processName = GetProcessName(process, document, processNameStrategy);
            var parentConvertedFlow = ConvertFlow(
                process.FlowElement,
                processName,
                document);
            // Artifacts are not converted; each one only adds an issue to the result.
            parentConvertedFlow = CheckArtifacts(process.Artifact.ToList(), parentConvertedFlow);
            if (diagram != null)
            {
                // Positions become relative to the participant's pool shape. For example, a pool
                // at (100, 50) and a task at (250, 120) give the task designer coordinates (150,
                // 70).
                var diagramOffset = CalculateProcessDiagramOffset(process, document, diagram);
                parentConvertedFlow = ApplyDiagram(
                    parentConvertedFlow,
                    diagram,
                    diagramOffset);
            }

            // A process with no activities is still returned, but with a DontSave hint, and the
            // early return means none of its subprocesses are converted.
            if (!parentConvertedFlow.ProcessDefinition.Activities.Any())
            {
                var msg = $"Process '{process.Id}' has no activities. Process won't be created.";
                list.Add(parentConvertedFlow with
                {
                    Hint = new ConvertedProcessHint(ConvertedProcessHintType.DontSave, msg)
                });
                return list;
            }

            list.Add(parentConvertedFlow);

            // Only direct child subprocesses are visited here; deeper ones are reached through the
            // recursion in ConvertSubprocess.
            foreach (var subprocess in process.FlowElement.OfType<TSubProcess>())
            {
                list.AddRange(ConvertSubprocess(subprocess, document));
            }

            return list;
        }

        [NotNull]
        private static string GetProcessName(
            [NotNull] TProcess process,
            [NotNull] TDefinitions document,
            ProcessNameStrategy processNameStrategy)
        {
            // The Name strategy falls back to Id exactly as NameOrId does. With
            // NameAndSequentialNumber, the number is the 1-based position among root processes
            // that share this Name. For two processes named "Order", the second becomes "Order_2".
            // When Name is null, processes with null names are counted and Id is used as the
            // prefix.
            var name = processNameStrategy switch
            {
                ProcessNameStrategy.NameOrId => process.Name ?? process.Id,
                ProcessNameStrategy.Id => process.Id,
                ProcessNameStrategy.Name => process.Name ?? process.Id,
                // Numbered in document order, so the same document gives the same names each time.
                ProcessNameStrategy.NameAndSequentialNumber =>
                    $"{process.Name ?? process.Id}_{document.RootElement.OfType<TProcess>().Where(p => p.Name == process.Name).ToList().IndexOf(process) + 1}",
                _ => throw new ArgumentOutOfRangeException(
                    nameof(processNameStrategy),
                    processNameStrategy,
                    null)
            };

            // If the chosen value is null, a random 32-hex-digit GUID is used, so the name differs
            // between runs.
            return name ?? Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns (0, 0) when there is no collaboration, no participant references this process,
        /// or the participant has no shape. Only the first collaboration is searched, and
        /// fractional bounds are truncated by the int cast.
        /// </summary>
        private static (int x, int y) CalculateProcessDiagramOffset(
            TProcess process,
            TDefinitions document,
            BpmnDiagram diagram)
        {
            var (xOffset, yOffset) = (0, 0);

            var collaboration = document.RootElement.OfType<TCollaboration>().FirstOrDefault();
            if (collaboration == null)
            {
                return (xOffset, yOffset);
            }

            // A participant is matched when the local name of its process reference equals the
            // process Id.
            var participant = collaboration.Participant
                .FirstOrDefault(p => p.ProcessRef.Name == process.Id);
            if (participant == null)
            {
                return (xOffset, yOffset);
            }

            var shape = diagram.BpmnPlane.DiagramElement.OfType<BpmnShape>()
                .FirstOrDefault(e => e.BpmnElement.Name == participant.Id);
            (xOffset, yOffset) = shape != null
                ? ((int)shape.Bounds.X, (int)shape.Bounds.Y)
                : (0, 0);

            return (xOffset, yOffset);
        }

        [NotNull]
        [ItemNotNull]
        protected virtual List<ConvertedProcess> ConvertSubprocess(
            [NotNull] TSubProcess subprocess,
            [NotNull] TDefinitions document)
        {
            var convertedProcesses = new List<ConvertedProcess>();
            // A subprocess with no flow elements yields no definition at all.
            if (subprocess.FlowElement == null || !subprocess.FlowElement.Any())
            {
                return convertedProcesses;
            }

            var diagram = document.BpmnDiagram.FirstOrDefault();

            var processName = subprocess.Name ?? subprocess.Id;
            var convertedProcess = ConvertFlow(subprocess.FlowElement, processName, document);
            convertedProcess = CheckArtifacts(subprocess.Artifact.ToList(), convertedProcess);
            // Refinement runs before the diagram is applied, so the generated merge and final
            // activities already exist. They have no diagram shapes, so ApplyDiagram leaves them
            // alone and SetAdditionalElementsCoordinates places them.
            convertedProcess = RefineSubprocess(convertedProcess);

            if (diagram != null)
            {
                var subprocessShape = diagram.BpmnPlane.DiagramElement.OfType<BpmnShape>()
                    .FirstOrDefault(e => e.BpmnElement.Name == subprocess.Id);
                // A subprocess is offset by its own shape's corner rather than by a participant
                // pool.
                var (xOffset, yOffset) = subprocessShape != null
                    ? ((int)subprocessShape.Bounds.X, (int)subprocessShape.Bounds.Y)
                    : (0, 0);
                convertedProcess = ApplyDiagram(convertedProcess, diagram, (xOffset, yOffset));
                convertedProcess = SetAdditionalElementsCoordinates(convertedProcess);
            }

            convertedProcesses.Add(convertedProcess);
            // Nested subprocesses are appended after their parent, giving depth-first,
            // parent-first order.
            foreach (var innerSubprocess in subprocess.FlowElement.OfType<TSubProcess>())
            {
                convertedProcesses.AddRange(ConvertSubprocess(innerSubprocess, document));
            }

            return convertedProcesses;
        }

        [NotNull]
        private ConvertedProcess CheckArtifacts(
            [NotNull] List<TArtifact> artifacts,
            [NotNull] ConvertedProcess convertedProcess)
        {
            if (!artifacts.Any())
            {
                return convertedProcess;
            }

            var issues = new List<string>();
            foreach (var artifact in artifacts)
            {
                // One issue is added per artifact, so duplicated artifact ids produce duplicate
                // messages.
                issues.Add($"Artifacts are not supported. Artifact '{artifact.Id}' will be ignored.");
            }

            return convertedProcess with
            {
                Issues = convertedProcess.Issues.Concat(issues).ToImmutableList()
            };
        }

        [NotNull]
        protected virtual ConvertedProcess ConvertFlow(
            [NotNull] IEnumerable<TFlowElement> flow,
            [NotNull] string processName,
            [NotNull] TDefinitions document)
        {
            // Guards against use before Init.
            if (_flowElementVisitor == null || _sequenceFlowVisitor == null)
            {
                throw new InvalidOperationException("The visitor is not initialized.");
            }

            // The flow is materialised once because it is enumerated three times below and also
            // stored in the context.
            var flowElements = flow.ToList();

            var processBuilder = ProcessDefinitionBuilder.Create(processName);
            var context = new BpmnConverterContext(processBuilder, flowElements, document);

            // Three passes run in a fixed order. All non-flow elements are added first, then every
            // sequence flow is added, then every sequence flow is updated. So each AddSequenceFlow
            // call sees all elements in the context, and each UpdateSequenceFlow call sees all
            // flows.
            foreach (var element in flowElements.Where(e => !(e is TSequenceFlow)))
            {
                _flowElementVisitor.AddFlowElement(element, context);
            }

            foreach (var sequenceFlow in flowElements.OfType<TSequenceFlow>())
            {
                _sequenceFlowVisitor.AddSequenceFlow(sequenceFlow, context);
            }

            foreach (var sequenceFlow in flowElements.OfType<TSequenceFlow>())
            {
                _sequenceFlowVisitor.UpdateSequenceFlow(sequenceFlow, context);
            }

            // Issues collected by the visitors in the context travel with the definition.
            return new(processBuilder.ProcessDefinition, context.Issues);
        }

        [NotNull]
        protected virtual ConvertedProcess ApplyDiagram(
            [NotNull] ConvertedProcess process,
            [NotNull] BpmnDiagram diagram,
            (int x, int y) offset)
        {
            // Positions are written to a clone and returned in a new record, so the input record
            // keeps its own ProcessDefinition reference.
            var processDefinition = process.ProcessDefinition.Clone();

            var diagramElements = diagram.BpmnPlane.DiagramElement.ToList();

            foreach (var activity in processDefinition.Activities)
            {
                // Activities are matched to shapes by comparing the activity name with the shape's
                // BPMN element name. Unmatched activities keep their existing designer settings.
                var activityElement = diagramElements
                    .OfType<BpmnShape>()
                    .FirstOrDefault(e => e.BpmnElement.Name == activity.Name);
                if (activityElement != null)
                {
                    activity.DesignerSettings.X = ((int)activityElement.Bounds.X - offset.x).ToString();
                    activity.DesignerSettings.Y = ((int)activityElement.Bounds.Y - offset.y).ToString();
                }
            }

            foreach (var transition in processDefinition.Transitions)
            {
                var transitionElement = diagramElements
                    .OfType<BpmnEdge>()
                    .FirstOrDefault(e => e.BpmnElement.Name == transition.Name);
                if (transitionElement != null)
                {
                    // Waypoints are sorted by distance from the origin, and the element at index
                    // floor(count / 2) is taken as the label point. Three waypoints give index 1;
                    // four give index 2.
                    var waypoints = transitionElement.Waypoint
                        .OrderBy(w => Math.Sqrt(Math.Pow(w.X, 2) + Math.Pow(w.Y, 2)))
                        .ToList();
                    var middle = waypoints[(int)Math.Floor(waypoints.Count / (float)2)];
                    transition.DesignerSettings.X = ((int)middle.X - offset.x).ToString();
                    transition.DesignerSettings.Y = ((int)middle.Y - offset.y).ToString();
                }
            }

            return process with
            {
                ProcessDefinition = processDefinition
            };
        }

        [NotNull]
        protected virtual ConvertedProcess SetAdditionalElementsCoordinates(
            [NotNull] ConvertedProcess convertedProcess)
        {
            // Works on a clone, returning the original record unchanged when either generated
            // activity is missing.
            var processDefinition = convertedProcess.ProcessDefinition.Clone();

            var finalActivityName = GetAdditionalFinalActivityName(processDefinition);
            var mergeActivityName = GetAdditionalMergeActivityName(processDefinition);
            // Both generated activities exist only when UnifyFinalActivities found at least two
            // final activities.
            var finalActivity = processDefinition.Activities.FirstOrDefault(a => a.Name == finalActivityName);
            if (finalActivity == null)
            {
                return convertedProcess;
            }

            var mergeActivity = processDefinition.Activities.FirstOrDefault(a => a.Name == mergeActivityName);
            if (mergeActivity == null)
            {
                return convertedProcess;
            }

            // maxX starts at 0, so a process whose activities all have negative or missing X still
            // places the merge at X 140.
            var maxX = 0;
            var ysList = new List<int>();
            foreach (var activity in processDefinition.Activities)
            {
                if (activity.DesignerSettings.Y != null)
                {
                    ysList.Add(int.Parse(activity.DesignerSettings.Y));
                }

                if (activity.DesignerSettings.X != null)
                {
                    maxX = Math.Max(maxX, int.Parse(activity.DesignerSettings.X));
                }
            }

            // Uses the upper median of all known Y values. For Ys 10, 40, 20 and 90, the sorted
            // list is 10, 20, 40, 90 and index 4 / 2 = 2 gives 40.
            var centerY = ysList.Count > 0 ? ysList.OrderBy(y => y).ElementAt(ysList.Count / 2) : 0;

            // The merge is placed 140 units right of the rightmost activity and the final 280
            // units right. With maxX 500, the merge goes to 640 and the final to 780, both at the
            // median Y.
            mergeActivity.DesignerSettings.X = (maxX + 140).ToString();
            mergeActivity.DesignerSettings.Y = centerY.ToString();

            finalActivity.DesignerSettings.X = (maxX + 280).ToString();
            finalActivity.DesignerSettings.Y = centerY.ToString();

            return convertedProcess with
            {
                ProcessDefinition = processDefinition
            };
        }

        private ConvertedProcess RefineSubprocess(ConvertedProcess convertedProcess)
        {
            // The steps run in order: inline, mark activities without outgoing transitions as
            // final, then unify them. Issues from unification are appended to the existing ones.
            var builder = ProcessDefinitionBuilder.WithProcessDefinition(
                convertedProcess.ProcessDefinition);
            builder.Inlined();
            DetectFinalActivities(builder);
            var issues = new List<string>();
            UnifyFinalActivities(builder, issues);
            return new(builder.ProcessDefinition, convertedProcess.Issues.Concat(issues).ToImmutableList());
        }

        private void DetectFinalActivities(IProcessDefinitionBuilder builder)
        {
            foreach (var activity in builder.ProcessDefinition.Activities)
            {
                // An activity counts as final when no transition starts from it, compared by
                // reference. Activities that are already final stay final.
                var activityHasNoOutgoingTransitions = builder.ProcessDefinition.Transitions
                    .All(t => t.From != activity);
                if (activityHasNoOutgoingTransitions)
                {
                    activity.IsFinal = true;
                }
            }
        }

        private void UnifyFinalActivities(
            IProcessDefinitionBuilder builder,
            [NotNull] List<string> issues)
        {
            var finalActivitiesCount =
                builder.ProcessDefinition.Activities.Count(a => a.IsFinal);
            // With zero or one final activity the subprocess already has a single end, so nothing
            // is generated.
            if (finalActivitiesCount < 2)
            {
                return;
            }

            // The generated names derive from the process name, for example "Sub_final" and
            // "Sub_merge" for a process named "Sub".
            var finalActivity = builder
                .CreateActivity(GetAdditionalFinalActivityName(builder.ProcessDefinition))
                .Final()
                .Activity;
            var mergeActivity = builder
                .CreateActivity(GetAdditionalMergeActivityName(builder.ProcessDefinition))
                .CreateOrUpdateAnnotation(
                    FormBase.CustomTypeAnnotationName,
                    "BpmnParallelGateway")
                .Activity;
            builder.CreateTransition(
                $"{mergeActivity.Name}_to_{finalActivity.Name}",
                mergeActivity,
                finalActivity);

            // The list is materialised before the loop because the loop deletes activities and
            // creates transitions in the same definition.
            var finalActivities = builder.ProcessDefinition.Activities
                .Where(a => a.IsFinal && a != finalActivity)
                .ToList();
            foreach (var finalActivityCandidate in finalActivities)
            {
                // End events are removed and their incoming transitions rerouted to the merge.
                // Other final activities keep existing and gain a transition into the merge.
                if (IsEndEvent(finalActivityCandidate))
                {
                    RemoveEndEvent(builder, finalActivityCandidate, mergeActivity, issues);
                }
                else
                {
                    UnifyFinalActivity(builder, finalActivityCandidate, mergeActivity);
                }
            }

            // After all rerouting, every transition entering the merge, which is annotated as a
            // BPMN parallel gateway, is marked with ParallelFinalize.
            foreach (var incomingTransition in builder.UpdateActivity(mergeActivity)
                         .IncomingTransitions)
            {
                builder.UpdateTransition(incomingTransition).ParallelFinalize();
            }
        }

        private static string GetAdditionalMergeActivityName(ProcessDefinition processDefinition)
        {
            return $"{processDefinition.Name}_merge";
        }

        private static string GetAdditionalFinalActivityName(ProcessDefinition processDefinition)
        {
            return $"{processDefinition.Name}_final";
        }

        private static bool IsEndEvent(ActivityDefinition activity)
        {
            return activity.Annotations.Any(a => a.Name == FormBase.CustomTypeAnnotationName
                                                 && a.JsonValue == "BpmnEndEvent");
        }

        private static void RemoveEndEvent(
            IProcessDefinitionBuilder builder,
            ActivityDefinition endEventActivity,
            ActivityDefinition mergeActivity,
            List<string> issues)
        {
            // One builder for the end event serves both the incoming and outgoing transition lists
            // below.
            var endEventBuilder = builder.UpdateActivity(endEventActivity);

            foreach (var incomingTransition in endEventBuilder.IncomingTransitions)
            {
                // Each transition into the end event is retargeted to the merge, so its
                // predecessors now flow into the merge.
                builder.UpdateTransition(incomingTransition).To(mergeActivity);
            }

            if (endEventBuilder.OutgoingTransitions.Any())
            {
                // Outgoing transitions of an end event cannot be kept, so a single issue reports
                // them before they are deleted.
                issues.Add(
                    $"Activity '{endEventActivity.Name}' is end event of a subprocess '{builder.ProcessDefinition.Name}' and has outgoing transitions. They will be lost.");
            }

            foreach (var outgoingTransition in endEventBuilder.OutgoingTransitions)
            {
                builder.DeleteTransition(outgoingTransition);
            }

            // The activity is deleted only after all its transitions have been moved or deleted.
            builder.DeleteActivity(endEventActivity);
        }

        private static void UnifyFinalActivity(
            IProcessDefinitionBuilder builder,
            ActivityDefinition finalActivity,
            ActivityDefinition mergeActivity)
        {
            // The transition is named from both ends, for example "Task1_to_Sub_merge".
            builder.CreateTransition(
                $"{finalActivity.Name}_to_{mergeActivity.Name}",
                finalActivity,
                mergeActivity);

            // A non-end final activity now has an outgoing transition to the merge, so it is
            // turned into a basic activity.
            if (finalActivity.IsFinal)
            {
                builder.UpdateActivity(finalActivity).Basic();
            }
        }
    }
}
