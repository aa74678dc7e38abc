/*
 * Holds fixed lists of enum fields, one public static readonly array for each of ten entity kinds,
 * all named after searchable fields. Each array draws only on its own entity's field enum, so
 * adding a value to an enum does not add it here. Because readonly fixes only the array reference,
 * its elements can still be reassigned, and any such change is seen by every reader.
 */
namespace RenvoVio.Workflow.Api.Models
{
    internal static class SearchFields
    {
        /// <summary>
        /// Six approval fields, covering identities, states, trigger name and commentary.
        /// </summary>
        public static readonly ApprovalField[] Approval = [ApprovalField.IdentityId, ApprovalField.AllowedTo, ApprovalField.InitialState, ApprovalField.DestinationState, ApprovalField.TriggerName, ApprovalField.Commentary];
        public static readonly GlobalParameterField[] GlobalParameter = [GlobalParameterField.Type, GlobalParameterField.Name];
        public static readonly InboxEntryField[] InboxEntry = [InboxEntryField.IdentityId, InboxEntryField.AvailableCommands];
        public static readonly ParameterField[] Parameter = [ParameterField.ParameterName];
        /// <summary>
        /// Eleven process fields: current, previous, direct and reverse state and activity names,
        /// plus transition, subprocess and calendar names.
        /// </summary>
        public static readonly ProcessField[] Process = [ProcessField.StateName, ProcessField.ActivityName, ProcessField.PreviousState, ProcessField.PreviousStateForDirect, ProcessField.PreviousStateForReverse, ProcessField.PreviousActivity, ProcessField.PreviousActivityForDirect, ProcessField.PreviousActivityForReverse, ProcessField.StartingTransition, ProcessField.SubprocessName, ProcessField.CalendarName];
        /// <summary>
        /// Runtime and Status each expose only a RuntimeId field, each taken from its own enum.
        /// </summary>
        public static readonly RuntimeField[] Runtime = [RuntimeField.RuntimeId];
        public static readonly SchemeField[] Scheme = [SchemeField.Code, SchemeField.Tags];
        public static readonly StatusField[] Status = [StatusField.RuntimeId];
        public static readonly TimerField[] Timer = [TimerField.Name];
        /// <summary>
        /// Ten transition fields, covering executor and actor identities and names, from and to
        /// activity and state names, classifier and trigger.
        /// </summary>
        public static readonly TransitionField[] Transition = [TransitionField.ExecutorIdentityId, TransitionField.ActorIdentityId, TransitionField.ExecutorName, TransitionField.ActorName, TransitionField.FromActivityName, TransitionField.ToActivityName, TransitionField.ToStateName, TransitionField.TransitionClassifier, TransitionField.FromStateName, TransitionField.TriggerName];
    }
}
