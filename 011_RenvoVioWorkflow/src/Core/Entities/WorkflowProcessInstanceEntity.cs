/*
 * Holds one process-instance row as typed properties and maps its eighteen columns to and from
 * names for generic persistence code. GetValue boxes the property for a column; SchemeId,
 * ParentProcessId and LastTransitionDate return null when unset. SetValue converts a raw column
 * value into the matching property. The Guid columns split two ways: nullable ones keep null,
 * while non-nullable ones turn null into Guid.Empty. Any unknown name throws ArgumentException.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessInstance": a process instance: state, activity, previous states, scheme and tree ids. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessInstanceEntity : IEntity
    {
        public Guid Id { get; set; }

        public string StateName { get; set; }

        public string ActivityName { get; set; }

        public Guid? SchemeId { get; set; }

        public string PreviousState { get; set; }

        public string PreviousStateForDirect { get; set; }

        public string PreviousStateForReverse { get; set; }

        public string PreviousActivity { get; set; }

        public string PreviousActivityForDirect { get; set; }

        public string PreviousActivityForReverse { get; set; }

        public Guid? ParentProcessId { get; set; }

        public Guid RootProcessId { get; set; }

        public string StartingTransition { get; set; }

        public string SubprocessName { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime? LastTransitionDate { get; set; }

        public string CalendarName { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "StateName" => StateName,
                "ActivityName" => ActivityName,
                "SchemeId" => SchemeId,
                "PreviousState" => PreviousState,
                "PreviousStateForDirect" => PreviousStateForDirect,
                "PreviousStateForReverse" => PreviousStateForReverse,
                "PreviousActivity" => PreviousActivity,
                "PreviousActivityForDirect" => PreviousActivityForDirect,
                "PreviousActivityForReverse" => PreviousActivityForReverse,
                "ParentProcessId" => ParentProcessId,
                "RootProcessId" => RootProcessId,
                "StartingTransition" => StartingTransition,
                "SubprocessName" => SubprocessName,
                "CreationDate" => CreationDate,
                "LastTransitionDate" => LastTransitionDate,
                "CalendarName" => CalendarName,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstance", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // Null maps to Guid.Empty. A non-Guid value such as a string throws
                    // InvalidCastException.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "StateName":
                    // The string casts keep null as null. DBNull.Value or any other non-string
                    // throws InvalidCastException, so callers have to turn DBNull into null first.
                    StateName = (string)value;
                    break;
                case "ActivityName":
                    ActivityName = (string)value;
                    break;
                case "SchemeId":
                    // Unlike Id, SchemeId keeps a null as null. A boxed Guid unboxes directly into
                    // Guid?, while a string throws InvalidCastException.
                    SchemeId = (Guid?)value;
                    break;
                case "PreviousState":
                    // The six previous state and activity columns are plain string casts, so each
                    // keeps null separately and nothing here keeps them consistent with one
                    // another.
                    PreviousState = (string)value;
                    break;
                case "PreviousStateForDirect":
                    PreviousStateForDirect = (string)value;
                    break;
                case "PreviousStateForReverse":
                    PreviousStateForReverse = (string)value;
                    break;
                case "PreviousActivity":
                    PreviousActivity = (string)value;
                    break;
                case "PreviousActivityForDirect":
                    PreviousActivityForDirect = (string)value;
                    break;
                case "PreviousActivityForReverse":
                    PreviousActivityForReverse = (string)value;
                    break;
                case "ParentProcessId":
                    // ParentProcessId keeps null, so a NULL column reads back through GetValue as
                    // null rather than Guid.Empty.
                    ParentProcessId = (Guid?)value;
                    break;
                case "RootProcessId":
                    // RootProcessId is not nullable, so null becomes Guid.Empty. After a round
                    // trip it cannot be told apart from an explicit empty Guid.
                    RootProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "StartingTransition":
                    StartingTransition = (string)value;
                    break;
                case "SubprocessName":
                    SubprocessName = (string)value;
                    break;
                case "CreationDate":
                    // Null becomes DateTime.MinValue, and a string is parsed with the current
                    // culture.
                    CreationDate = Convert.ToDateTime(value);
                    break;
                case "LastTransitionDate":
                    // Only null leaves LastTransitionDate unset; any other value must convert to a
                    // DateTime or the call throws.
                    LastTransitionDate = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "CalendarName":
                    CalendarName = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstance", nameof(key));
            }
        }
    }
}
