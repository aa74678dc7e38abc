/*
 * Reroutes each fork-start transition whose subprocess startup type is TimerQueue through a hidden
 * intermediate activity, from which a hidden timer-triggered transition continues to the original
 * target. The reserved timer name is checked first, then subprocesses are marked up, then one
 * shared zero-length interval timer is added, and finally each fork start gets its own activity
 * and transition. The definition is changed in place and is returned on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Builder
{
    // #IMPORTANT: If we need to change the logic below
    // The old version of the previous created process we can always run
    // That's why we do not change this step, but create a new one if needed
    public class SubprocessStartInTimerQueueStep : BuildStep
    {
        public const string TimerName = "__subprocessStartTimer";
        public const string TimerValue = "0ms";

        public override string Name => "SubprocessStartInTimerQueueStep";

        public override async Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition)
        {
            // The check fails only when a timer already uses the reserved name with a different
            // type or value; an Interval timer with value "0MS" in any letter case passes.
            if (processDefinition.Timers.Any(t =>
                t.Name.Equals(TimerName, StringComparison.Ordinal) &&
                (t.Type != TimerType.Interval || !t.Value.Equals(TimerValue, StringComparison.OrdinalIgnoreCase))))
            {
                return BuildStepResult.Fail(
                    $"The scheme is already contained {TimerName} timer. This timer name is reserved for subprocess start");
            }


            // Both fork starts and fork ends are collected here, but only the emptiness check uses
            // the whole list; the loop below keeps just the ForkStart transitions.
            var subprocessInTimerForkStarts = processDefinition.Transitions
                .Where(t => t.IsFork && t.SubprocessStartupType == SubprocessStartupType.TimerQueue).ToList();

            if (!subprocessInTimerForkStarts.Any())
            {
                return BuildStepResult.Success(processDefinition);
            }

            try
            {
                // Markup runs only when at least one timer-queue fork exists, and its markup
                // exception becomes a failed result carrying the exception message.
                SubprocessUtils.MarkupSubprocesses(processDefinition);
            }
            catch (WrongSubprocessMarkupException e)
            {
                return BuildStepResult.Fail(e.Message);
            }

            //Create a timer

            var subprocessTimer = new TimerDefinition
            {
                Name = TimerName,
                Value = TimerValue,
                Type = TimerType.Interval
            };

            processDefinition.Timers.Add(subprocessTimer);

            foreach (var fs in subprocessInTimerForkStarts.Where(t => t.ForkType == TransitionForkType.ForkStart))
            {
                //2)create a intermediate activity
                var activityName = "__subprocessStartIntermediateActivity_" + fs.Name;
                // The name is built from the fork transition name, so a fork named Approve
                // reserves __subprocessStartIntermediateActivity_Approve. A failure here returns
                // after the timer and the activities for earlier forks have already been added.
                if (processDefinition.Activities.Any(a => a.Name.Equals(activityName, StringComparison.Ordinal)))
                {
                    return BuildStepResult.Fail(
                        $"The scheme is already contained {activityName} activity. This activity name is reserved for subprocess start");
                }

                var intermediateActivity = ActivityDefinition.Create(activityName, ignoreConditionsForDirect: false, prohibitDirect: false,
                    prohibitInDirect: false, prohibitTriggering: false, allowSettingState: false,
                    allowSettingAllParameters: false, allowSchemeChanging: false);
                
                intermediateActivity.DesignerSettings = new DesignerSettings()
                {
                    Hidden = true
                };

                processDefinition.Activities.Add(intermediateActivity);

                //3)Make a link to the created activity
                var fsActivity = fs.To;
                fs.To = intermediateActivity;
                if (fs.DesignerSettings == null)
                {
                    fs.DesignerSettings = new DesignerSettings();
                }
                // The transition now ends at the hidden activity, so the original target's name is
                // kept for the designer to show.
                fs.DesignerSettings.OverwriteActivityTo = fsActivity.Name;

                //4)Make a link from intermediate activity to a fork

                var fw = TransitionDefinition.Create(intermediateActivity, fsActivity);
                // A new GUID names each generated transition, so two forks never produce the same
                // transition name.
                fw.Name = Guid.NewGuid().ToString();
                // The shared 0ms interval timer fires this transition to carry the process on to
                // the original fork target.
                fw.Trigger = TriggerDefinition.CreateTimerTrigger(subprocessTimer);
                fw.DesignerSettings = new DesignerSettings()
                {
                    Hidden = true
                };

                processDefinition.Transitions.Add(fw);
            }


            return BuildStepResult.Success(processDefinition);
        }
    }
}
