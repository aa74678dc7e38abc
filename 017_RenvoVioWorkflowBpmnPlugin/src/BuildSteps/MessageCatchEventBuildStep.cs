/*
 * Rewrites message catch events that have more than one outgoing transition. Each such event gets
 * a new parallel-gateway activity named after it with "_split" appended. Every original outgoing
 * transition is moved to leave from that gateway and set to fire automatically. One new transition
 * then leads from the event to the gateway, triggered by the event's command. Events with zero or
 * one outgoing transition are left unchanged. All edits go through a builder wrapping the given
 * definition, and the builder's definition is returned on success.
 */
using System;
using System.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using System.Threading.Tasks;
using RenvoVio.Workflow.BpmnPlugin.Elements;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps;

public class MessageCatchEventBuildStep : BuildStep
{
    public override string Name => "MessageCatchEventBuildStep";

    public override Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition)
    {
        IProcessDefinitionBuilder processDefinitionBuilder =
            ProcessDefinitionBuilder.WithProcessDefinition(processDefinition);

        foreach (ActivityDefinition messageCatchEventActivity in processDefinition.Activities.Where(a => a.IsMessageCatchEvent()))
        {
            ActivityDefinition activity;
            var transitions = processDefinitionBuilder
                .UpdateActivity(messageCatchEventActivity.Name)
                .Ref(out activity)
                .OutgoingTransitions
                .ToList();

            // Only branching events are rewritten; for example, an event leading to A and B gets a
            // split gateway, while one leading only to A keeps its direct transition.
            if (transitions.Count() > 1)
            {
                // The command name is read from the annotation that MessageCatchEvent declares for
                // it.
                string commandName = activity.GetAnnotation(MessageCatchEvent.CommandNameAnnotationName);
                if (string.IsNullOrEmpty(commandName))
                {
                    // Returning here ends the whole step as a failure, so edits already applied to
                    // earlier events are not returned.
                    return Task.FromResult(
                        BuildStepResult.Fail(
                            $"Activity '{messageCatchEventActivity.Name}' has no command name."));
                }

                CommandDefinition command;
                processDefinitionBuilder.UpdateCommand(commandName).Ref(out command);

                ActivityDefinition splitActivity;
                // The gateway is placed 50 units right of the event at the same height; an event
                // at X=100, Y=200 gives a gateway at 150, 200. int.Parse throws if either designer
                // coordinate is not an integer string.
                processDefinitionBuilder
                    .CreateActivity(activity.Name + "_split")
                    .CustomType(ParallelGateway.CustomType)
                    .Ref(out splitActivity)
                    .SetX(int.Parse(activity.DesignerSettings.X) + 50)
                    .SetY(int.Parse(activity.DesignerSettings.Y));

                // Each transition keeps its target but now starts at the gateway and runs
                // automatically, so every branch proceeds once the gateway is reached.
                foreach (var transition in transitions)
                {
                    processDefinitionBuilder
                        .UpdateTransition(transition)
                        .Auto()
                        .From(splitActivity);
                }

                // A fresh GUID gives the new transition a unique name; this single
                // command-triggered edge is now the only way out of the event.
                processDefinitionBuilder.CreateTransition(Guid.NewGuid().ToString(), activity, splitActivity)
                        .Always()
                        .TriggeredByCommand(command);
            }
        }

        return Task.FromResult(BuildStepResult.Success(processDefinitionBuilder.ProcessDefinition));
    }
}
