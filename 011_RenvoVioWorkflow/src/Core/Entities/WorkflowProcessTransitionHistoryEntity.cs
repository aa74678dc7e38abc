/*
 * Maps one transition history row to typed properties and back by column name. GetValue reads and
 * SetValue writes the same seventeen columns, matched exactly, and any other name throws
 * ArgumentException. Non-nullable and nullable columns convert differently: non-nullable Guid,
 * DateTime and bool columns turn null into a default value, while StartTransitionTime and
 * TransitionDuration keep null.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessTransitionHistory": a transition a process made; TransitionClassifier holds the enum name. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessTransitionHistoryEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string ExecutorIdentityId { get; set; }

        public string ActorIdentityId { get; set; }

        public string ExecutorName { get; set; }

        public string ActorName { get; set; }

        public string FromActivityName { get; set; }

        public string ToActivityName { get; set; }

        public string ToStateName { get; set; }

        public DateTime TransitionTime { get; set; }

        public string TransitionClassifier { get; set; }

        public bool IsFinalised { get; set; }

        public string FromStateName { get; set; }

        public string TriggerName { get; set; }

        public DateTime? StartTransitionTime { get; set; }

        /// <summary>
        /// Nullable so that a NULL column round-trips as null, instead of becoming the 0 that
        /// Convert.ToInt64(null) would return.
        /// </summary>
        public long? TransitionDuration { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            // A nullable column is returned as a boxed nullable, which is itself null when there
            // is no value, so callers see a plain null.
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "ExecutorIdentityId" => ExecutorIdentityId,
                "ActorIdentityId" => ActorIdentityId,
                "ExecutorName" => ExecutorName,
                "ActorName" => ActorName,
                "FromActivityName" => FromActivityName,
                "ToActivityName" => ToActivityName,
                "ToStateName" => ToStateName,
                "TransitionTime" => TransitionTime,
                "TransitionClassifier" => TransitionClassifier,
                "IsFinalised" => IsFinalised,
                "FromStateName" => FromStateName,
                "TriggerName" => TriggerName,
                "StartTransitionTime" => StartTransitionTime,
                "TransitionDuration" => TransitionDuration,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessTransitionHistory", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // Unboxing needs an actual boxed Guid: null becomes Guid.Empty, and any other
                    // type throws InvalidCastException.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ProcessId":
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ExecutorIdentityId":
                    // This is a plain cast, so null stays null and a non-string value throws
                    // InvalidCastException instead of being converted.
                    ExecutorIdentityId = (string)value;
                    break;
                case "ActorIdentityId":
                    ActorIdentityId = (string)value;
                    break;
                case "ExecutorName":
                    ExecutorName = (string)value;
                    break;
                case "ActorName":
                    ActorName = (string)value;
                    break;
                case "FromActivityName":
                    FromActivityName = (string)value;
                    break;
                case "ToActivityName":
                    ToActivityName = (string)value;
                    break;
                case "ToStateName":
                    ToStateName = (string)value;
                    break;
                case "TransitionTime":
                    // A NULL column would become DateTime.MinValue here, because
                    // Convert.ToDateTime(null) returns that value instead of throwing.
                    TransitionTime = Convert.ToDateTime(value);
                    break;
                case "TransitionClassifier":
                    TransitionClassifier = (string)value;
                    break;
                case "IsFinalised":
                    IsFinalised = Convert.ToBoolean(value);
                    break;
                case "FromStateName":
                    FromStateName = (string)value;
                    break;
                case "TriggerName":
                    TriggerName = (string)value;
                    break;
                case "StartTransitionTime":
                    // The null check comes first, so a NULL column stays null instead of becoming
                    // DateTime.MinValue.
                    StartTransitionTime = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "TransitionDuration":
                    // Convert.ToInt64 widens an int or short. It rounds a decimal or double to the
                    // nearest whole number with ties going to even, so 2.5 becomes 2. A value
                    // beyond the long range throws OverflowException.
                    TransitionDuration = value == null ? null : Convert.ToInt64(value);
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessTransitionHistory", nameof(key));
            }
        }
    }
}
