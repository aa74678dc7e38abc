/*
 * Holds one global-parameter row and maps its five columns to and from names for generic
 * persistence code. GetValue boxes the property for a column and SetValue assigns it. An unknown
 * name throws ArgumentException in both directions.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowGlobalParameter": a global parameter by type and name; Value is its JSON text. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowGlobalParameterEntity : IEntity
    {
        public Guid Id { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "Type" => Type,
                "Name" => Name,
                "Value" => Value,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowGlobalParameter", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // Null becomes Guid.Empty. Any non-null value must be a boxed Guid, or the
                    // cast throws InvalidCastException.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "Type":
                    Type = (string)value;
                    break;
                case "Name":
                    Name = (string)value;
                    break;
                case "Value":
                    // Value is stored as raw text and not parsed here, so malformed JSON is
                    // accepted and kept. Null stays null, and a non-string such as DBNull.Value
                    // throws InvalidCastException.
                    Value = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowGlobalParameter", nameof(key));
            }
        }
    }
}
