/*
 * Holds one persisted process-parameter row and maps its five columns to and from names for
 * generic persistence code. GetValue boxes the property for a column and SetValue assigns it. An
 * unknown name throws ArgumentException in both directions.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessInstancePersistence": a persisted process parameter; Value is its JSON text. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessInstancePersistenceEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string ParameterName { get; set; }

        public string Value { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "ParameterName" => ParameterName,
                "Value" => Value,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstancePersistence", nameof(key))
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
                    // Null becomes Guid.Empty. Any other value must be a boxed Guid, or the cast
                    // throws InvalidCastException.
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "ParameterName":
                    ParameterName = (string)value;
                    break;
                case "Value":
                    // Value is kept as the raw text given, without parsing. Null stays null, and a
                    // non-string such as DBNull.Value throws InvalidCastException.
                    Value = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessInstancePersistence", nameof(key));
            }
        }
    }
}
