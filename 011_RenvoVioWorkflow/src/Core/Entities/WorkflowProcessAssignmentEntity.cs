/*
 * Holds one process-assignment row as typed properties and maps its fifteen columns to and from
 * names for generic persistence code. GetValue boxes the property for a column; the two deadline
 * properties return null when unset. SetValue converts a raw column value into the matching
 * property. An unknown name throws ArgumentException in both directions.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessAssignment": an assignment of a process (Id = AssignmentId); Observers and Tags are JSON lists. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessAssignmentEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string AssignmentCode { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string StatusState { get; set; }

        public string Executor { get; set; }

        public string Observers { get; set; }

        public string Tags { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? DeadlineToStart { get; set; }

        public DateTime? DeadlineToComplete { get; set; }

        public DateTime DateCreation { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "AssignmentCode" => AssignmentCode,
                "Name" => Name,
                "Description" => Description,
                "StatusState" => StatusState,
                "Executor" => Executor,
                "Observers" => Observers,
                "Tags" => Tags,
                "IsActive" => IsActive,
                "IsDeleted" => IsDeleted,
                "DeadlineToStart" => DeadlineToStart,
                "DeadlineToComplete" => DeadlineToComplete,
                "DateCreation" => DateCreation,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessAssignment", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ProcessId":
                    // Null maps to Guid.Empty, so GetValue gives back Guid.Empty rather than null.
                    // A non-Guid value throws InvalidCastException.
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "AssignmentCode":
                    AssignmentCode = (string)value;
                    break;
                case "Name":
                    Name = (string)value;
                    break;
                case "Description":
                    Description = (string)value;
                    break;
                case "StatusState":
                    StatusState = (string)value;
                    break;
                case "Executor":
                    Executor = (string)value;
                    break;
                case "Observers":
                    // Observers and Tags are kept as the raw text given, without JSON parsing, so
                    // malformed lists are only detected where they are later read.
                    Observers = (string)value;
                    break;
                case "Tags":
                    Tags = (string)value;
                    break;
                case "IsActive":
                    // Convert.ToBoolean maps an integer 0 to false and any other number to true. A
                    // string must read "True" or "False" in any case, so the text "1" throws
                    // FormatException. Null gives false.
                    IsActive = Convert.ToBoolean(value);
                    break;
                case "IsDeleted":
                    // IsDeleted is converted the same way as IsActive, so a NULL column ends up
                    // false.
                    IsDeleted = Convert.ToBoolean(value);
                    break;
                case "DeadlineToStart":
                    // Only null leaves the deadline unset; other values go through
                    // Convert.ToDateTime, which parses strings with the current culture.
                    DeadlineToStart = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "DeadlineToComplete":
                    DeadlineToComplete = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "DateCreation":
                    // DateCreation is not nullable, so a null turns into DateTime.MinValue rather
                    // than throwing.
                    DateCreation = Convert.ToDateTime(value);
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessAssignment", nameof(key));
            }
        }
    }
}
