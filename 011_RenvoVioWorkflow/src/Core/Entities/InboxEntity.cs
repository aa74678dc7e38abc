/*
 * Holds one inbox row as typed properties and exposes them by column name, so generic persistence
 * code can read and write the row without knowing its type. GetValue boxes the property for a
 * column. SetValue converts a raw column value back into that property. Both match names exactly,
 * case included, and throw ArgumentException for any other name.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowInbox": an inbox row: a process waiting on an identity; AvailableCommands is a comma list. SetValue takes null for a NULL column.
    /// </summary>
    public class InboxEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        public DateTime AddingDate { get; set; }

        public string AvailableCommands { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "IdentityId" => IdentityId,
                "AddingDate" => AddingDate,
                "AvailableCommands" => AvailableCommands,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowInbox", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // A null Id becomes Guid.Empty, so it reads back through GetValue as
                    // Guid.Empty rather than null. A non-null value must already be a boxed Guid;
                    // the unboxing cast throws InvalidCastException for a string or byte array.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ProcessId":
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "IdentityId":
                    IdentityId = (string)value;
                    break;
                case "AddingDate":
                    // Convert.ToDateTime turns null into DateTime.MinValue and parses a string
                    // with the current culture, so a NULL AddingDate reads back as
                    // DateTime.MinValue.
                    AddingDate = Convert.ToDateTime(value);
                    break;
                case "AvailableCommands":
                    AvailableCommands = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowInbox", nameof(key));
            }
        }
    }
}
