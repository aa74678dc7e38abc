/*
 * Describes one candidate step for execution: the actions to run, the conditions guarding them,
 * and how those conditions combine. The step is taken either from a transition or directly from an
 * activity. The transition overloads delegate to the activity overload with the transition's
 * target and conditions, then overwrite the names and the And default with the transition's
 * values. The isPreExecution flag picks which of the activity's implementation lists becomes
 * Methods; overloads without it use the normal one. The computed properties classify the condition
 * set by type.
 */
using System.Collections.Generic;
using System.Linq;

using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Execution
{
    public sealed class ExecutionRequestParameters
    {
        public ActionDefinitionReference[] Methods { get; set; }
        public ConditionDefinition[] Conditions { get; set; }
        public string TransitionName { get; set; }
        public string ActivityName { get; set; }
        public ConcatenationType ConditionsConcatenationType { get; set; }

        /// <summary>
        /// Set only in the activity overload, which every factory reaches, so factory-made
        /// instances always have it.
        /// </summary>
        public ActivityDefinition Activity { get; private set; }
        /// <summary>
        /// Each of these reads Conditions and throws if it was left null.
        /// </summary>
        public bool IsAlways => Conditions.Any(c => c.Type == ConditionType.Always);
        public bool IsOtherwise => Conditions.Any(c => c.Type == ConditionType.Otherwise);
        /// <summary>
        /// All is true on an empty array, so a set with no conditions also counts here.
        /// </summary>
        public bool IsConditionOrExpression => Conditions.All(c => c.Type == ConditionType.Action || c.Type == ConditionType.Expression);
        public bool HasExpression => Conditions.Any(c => c.Type == ConditionType.Expression);


        public static ExecutionRequestParameters Create(TransitionDefinition transition)
        {
            return Create(transition, false);
        }

        public static ExecutionRequestParameters Create(TransitionDefinition transition, bool isPreExecution)
        {
            var result = Create(transition.To, transition.Conditions, isPreExecution);
            result.TransitionName = transition.Name;
            result.ActivityName = transition.To.Name;
            // Replaces the And default that the activity overload assigned.
            result.ConditionsConcatenationType = transition.ConditionsConcatenationType;
            return result;
        }

        public static ExecutionRequestParameters Create(ActivityDefinition activityToExecute, List<ConditionDefinition> conditions)
        {
            return Create(activityToExecute, conditions, false);
        }

        public static ExecutionRequestParameters Create(ActivityDefinition activityToExecute, List<ConditionDefinition> conditions, bool isPreExecution)
        {
            // Pre-execution swaps Implementation for PreExecutionImplementation. Both lists are
            // copied to arrays, so later additions to the activity's lists do not change this
            // instance.
            var implementation = isPreExecution ? activityToExecute.PreExecutionImplementation : activityToExecute.Implementation;
            var result = new ExecutionRequestParameters
                             {
                                 Conditions = conditions.ToArray(),
                                 Methods = implementation.ToArray(),
                                 ActivityName = activityToExecute.Name,
                                 Activity = activityToExecute,
                                 ConditionsConcatenationType = ConcatenationType.And
                             };

            return result;
        }
    }
}
