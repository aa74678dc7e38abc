/*
 * Maps one timer row to typed properties and back by column name, so generic code can read or
 * write any column through GetValue and SetValue without knowing this class. Both methods accept
 * the same seven column names, matched exactly and case-sensitively, and throw ArgumentException
 * naming the key parameter for any other name.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessTimer": a timer of a process; Ignore marks a timer kept but not executed. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessTimerEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public Guid RootProcessId { get; set; }

        public string Name { get; set; }

        public DateTime NextExecutionDateTime { get; set; }

        public bool Ignore { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            // Value-type columns come back boxed, so a caller gets a Guid, DateTime or bool
            // object, while a string column can come back null.
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "RootProcessId" => RootProcessId,
                "Name" => Name,
                "NextExecutionDateTime" => NextExecutionDateTime,
                "Ignore" => Ignore,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessTimer", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // Only a boxed Guid unboxes here: null becomes Guid.Empty, and a string or
                    // byte array throws InvalidCastException.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ProcessId":
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "RootProcessId":
                    RootProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "Name":
                    Name = (string)value;
                    break;
                case "NextExecutionDateTime":
                    // Convert.ToDateTime turns null into DateTime.MinValue rather than failing,
                    // and parses a string value using the current culture.
                    NextExecutionDateTime = Convert.ToDateTime(value);
                    break;
                case "Ignore":
                    Ignore = Convert.ToBoolean(value);
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessTimer", nameof(key));
            }
        }
    }
}
