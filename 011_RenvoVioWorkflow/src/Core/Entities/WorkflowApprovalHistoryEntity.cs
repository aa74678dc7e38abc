/*
 * Carries one approval-history row as typed properties and maps them to and from column names for
 * generic persistence code. GetValue returns the boxed property for a column; an unset
 * TransitionTime comes back as null. SetValue converts a raw column value into the matching
 * property and throws ArgumentException for any name outside the eleven listed.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowApprovalHistory": an approval stage of a process, past or future; AllowedTo is a comma list. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowApprovalHistoryEntity : IEntity
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        public string AllowedTo { get; set; }

        public DateTime? TransitionTime { get; set; }

        public long Sort { get; set; }

        public string InitialState { get; set; }

        public string DestinationState { get; set; }

        public string TriggerName { get; set; }

        public string Commentary { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "ProcessId" => ProcessId,
                "IdentityId" => IdentityId,
                "AllowedTo" => AllowedTo,
                "TransitionTime" => TransitionTime,
                "Sort" => Sort,
                "InitialState" => InitialState,
                "DestinationState" => DestinationState,
                "TriggerName" => TriggerName,
                "Commentary" => Commentary,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowApprovalHistory", nameof(key))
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
                    // Null maps to Guid.Empty, so a written null and a written empty Guid cannot
                    // be told apart afterwards. A string here throws InvalidCastException instead
                    // of being parsed.
                    ProcessId = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "IdentityId":
                    // The string casts keep null as null. DBNull.Value or any other non-string
                    // throws InvalidCastException, so callers have to turn DBNull into null first.
                    IdentityId = (string)value;
                    break;
                case "AllowedTo":
                    AllowedTo = (string)value;
                    break;
                case "TransitionTime":
                    // Only null leaves TransitionTime empty. A DateTime passes through unchanged,
                    // and a string is parsed with the current culture, so unparseable text throws
                    // FormatException.
                    TransitionTime = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "Sort":
                    // Convert.ToInt64 accepts whatever numeric type the provider returns, so an
                    // int 3 and a decimal 3 both give Sort = 3. Null gives 0. A fractional decimal
                    // is rounded to the nearest even number, so 2.5 becomes 2.
                    Sort = Convert.ToInt64(value);
                    break;
                case "InitialState":
                    InitialState = (string)value;
                    break;
                case "DestinationState":
                    DestinationState = (string)value;
                    break;
                case "TriggerName":
                    TriggerName = (string)value;
                    break;
                case "Commentary":
                    Commentary = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowApprovalHistory", nameof(key));
            }
        }
    }
}
