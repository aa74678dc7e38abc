/*
 * Holds one process-status row and maps its six columns to and from names for generic persistence
 * code. GetValue boxes the property for a column. SetValue converts a raw value into it, and any
 * name outside the six throws ArgumentException.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessInstanceStatus": the status of a process (Id = process id), its optimistic Lock and the runtime that set it. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessInstanceStatusEntity : IEntity
    {
        public Guid Id { get; set; }

        public short Status { get; set; }

        public Guid Lock { get; set; }

        public string RuntimeId { get; set; }

        public DateTime SetTime { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "Status" => Status,
                "Lock" => Lock,
                "RuntimeId" => RuntimeId,
                "SetTime" => SetTime,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstanceStatus", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "Status":
                    // Convert.ToInt16 accepts an int or long from the provider but throws
                    // OverflowException outside -32768 to 32767. For example, 3 gives 3 and 40000
                    // throws. Null gives 0.
                    Status = Convert.ToInt16(value);
                    break;
                case "Lock":
                    // Lock here is a Guid, not an integer as in WorkflowFormEntity. A null becomes
                    // Guid.Empty, so a missing Lock reads back as Guid.Empty.
                    Lock = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "RuntimeId":
                    RuntimeId = (string)value;
                    break;
                case "SetTime":
                    // Null becomes DateTime.MinValue, and a string is parsed with the current
                    // culture.
                    SetTime = Convert.ToDateTime(value);
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstanceStatus", nameof(key));
            }
        }
    }
}
