using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Builder
{
    /// <summary>
    /// Replaces every inline activity by the scheme it names: the scheme, loaded (and so already
    /// built) through the builder, is merged in by SchemeInlineUtils with the inline activity's
    /// name as the point of inlining. Transitions into the inline activity then go to the inlined
    /// initial activity, and transitions out of it leave from the inlined final activities (only
    /// from the one named by InlinedFinalActivityName when it is set).
    /// </summary>
    public class InlineActivitiesStep : BuildStep
    {
        public override string Name => "InlineActivitiesStep";

        public override async Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition)
        {
            foreach (var inline in processDefinition.Activities.Where(a => a.ActivityType == ActivityType.Inline).ToList())
            {
                ProcessDefinition inlined;
                try
                {
                    inlined = await Builder.GetProcessSchemeAsync(inline.SchemeCode, processDefinition.TenantId).ConfigureAwait(false);
                }
                catch (SchemeNotFoundException)
                {
                    return BuildStepResult.Fail($"Scheme {inline.SchemeCode} of inline activity {inline.Name} is not found");
                }

                if (!inlined.CanBeInlined)
                    return BuildStepResult.Fail($"Scheme {inline.SchemeCode} of inline activity {inline.Name} can not be inlined");

                // The same order as InlineTemplate: each merge consumes the name maps of the one before.
                var errors = new List<string>();
                var point = inline.Name;
                SchemeInlineUtils.InlineParameters(processDefinition, inlined, errors);
                SchemeInlineUtils.InlineCommands(processDefinition, inlined, errors);
                SchemeInlineUtils.InlineTimers(processDefinition, inlined, errors);
                SchemeInlineUtils.InlineLocalization(processDefinition, inlined, errors);
                var (ruleNames, actionNames, conditionNames) = SchemeInlineUtils.InlineCodeActions(processDefinition, inlined, errors);
                var (actorNames, actors) = SchemeInlineUtils.InlineActors(processDefinition, inlined, ruleNames, errors);
                var (initial, finals, activities, activityNames) = SchemeInlineUtils.InlineActivities(processDefinition, inlined,
                    point, errors, inline.DesignerSettings?.Group, point, actionNames);
                if (errors.Count == 0)
                    SchemeInlineUtils.InlineTransitions(processDefinition, inlined, point, errors, actors, actorNames,
                        activities, activityNames, conditionNames);
                if (initial == null)
                    errors.Add($"Scheme {inline.SchemeCode} of inline activity {inline.Name} has no initial activity");
                if (errors.Count > 0)
                    return BuildStepResult.Fail(string.Join("; ", errors));

                // The host keeps its own initial activity; the inlined one is entered through the
                // transitions into the inline activity.
                initial.IsInitial = !processDefinition.Activities.Any(a => a != initial && a.IsInitial);
                foreach (var transition in processDefinition.Transitions.Where(t => t.To == inline))
                    transition.To = initial;

                foreach (var transition in processDefinition.Transitions.Where(t => t.From == inline).ToList())
                {
                    processDefinition.Transitions.Remove(transition);
                    foreach (var final in finals.Where(f => transition.InlinedFinalActivityName == null ||
                                 activityNames.TryGetValue(transition.InlinedFinalActivityName, out var n) && n == f.Name))
                    {
                        // A final activity that the host leaves again is no longer final.
                        final.IsFinal = false;
                        var copy = transition.Clone();
                        copy.Name = finals.Count == 1 ? transition.Name : transition.Name + "_" + final.Name;
                        copy.From = final;
                        processDefinition.Transitions.Add(copy);
                    }
                }

                processDefinition.Activities.Remove(inline);
            }

            return BuildStepResult.Success(processDefinition);
        }
    }
}
