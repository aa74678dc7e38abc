/*
 * Maps one scheme row to typed properties and back by column name, covering the same six columns
 * in GetValue and SetValue and throwing ArgumentException for any other name. Every column except
 * CanBeInlined is a string passed through unchanged, so the JSON in Tags and InlinedSchemes is
 * stored and returned as text and never parsed here.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowScheme": a scheme as designed, by code; Tags and InlinedSchemes are JSON lists. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowSchemeEntity : IEntity
    {
        public string Code { get; set; }

        public string Scheme { get; set; }

        public bool CanBeInlined { get; set; }

        public string InlinedSchemes { get; set; }

        public string Tags { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Code" => Code,
                "Scheme" => Scheme,
                "CanBeInlined" => CanBeInlined,
                "InlinedSchemes" => InlinedSchemes,
                "Tags" => Tags,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowScheme", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Code":
                    Code = (string)value;
                    break;
                case "Scheme":
                    Scheme = (string)value;
                    break;
                case "CanBeInlined":
                    // Convert.ToBoolean maps null to false and any nonzero number to true, so a
                    // bit column holding 1 reads as true. A string must spell True or False, or a
                    // FormatException is thrown.
                    CanBeInlined = Convert.ToBoolean(value);
                    break;
                case "InlinedSchemes":
                    InlinedSchemes = (string)value;
                    break;
                case "Tags":
                    Tags = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowScheme", nameof(key));
            }
        }
    }
}
