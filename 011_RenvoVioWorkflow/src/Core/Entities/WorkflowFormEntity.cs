/*
 * Holds one form-version row as typed properties and maps them to and from column names for
 * generic persistence code. GetValue boxes the property for a column. SetValue converts a raw
 * value into it, and any name outside the eight listed throws ArgumentException.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowForm": a version of a form; Lock is the optimistic version counter of its definition. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowFormEntity : IEntity
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int Version { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime UpdatedDate { get; set; }

        public string Definition { get; set; }

        public int Lock { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "Name" => Name,
                "Version" => Version,
                "CreationDate" => CreationDate,
                "UpdatedDate" => UpdatedDate,
                "Definition" => Definition,
                "Lock" => Lock,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowForm", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "Name":
                    Name = (string)value;
                    break;
                case "Version":
                    // Convert.ToInt32 accepts a long or decimal from the provider but throws
                    // OverflowException outside the Int32 range, for example a long 3000000000.
                    // Null gives Version 0.
                    Version = Convert.ToInt32(value);
                    break;
                case "CreationDate":
                    // Null becomes DateTime.MinValue instead of throwing, and a string is parsed
                    // with the current culture.
                    CreationDate = Convert.ToDateTime(value);
                    break;
                case "UpdatedDate":
                    // UpdatedDate is converted the same way as CreationDate, so a NULL column
                    // reads back as DateTime.MinValue.
                    UpdatedDate = Convert.ToDateTime(value);
                    break;
                case "Definition":
                    Definition = (string)value;
                    break;
                case "Lock":
                    // Lock uses the same conversion as Version. A null becomes 0, so a missing
                    // Lock reads back through GetValue as 0, not null.
                    Lock = Convert.ToInt32(value);
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowForm", nameof(key));
            }
        }
    }
}
