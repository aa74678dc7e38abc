/*
 * Maps one runtime row to typed properties and back by column name, with RuntimeId held as a
 * string rather than a Guid. GetValue and SetValue cover the same seven columns and throw
 * ArgumentException for any other name. The three timer and signal times are nullable, while Lock
 * and Status fall back to default values when the column is NULL.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowRuntime": a runtime of a multi-server setup, its status, optimistic Lock and timer times. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowRuntimeEntity : IEntity
    {
        public string RuntimeId { get; set; }

        public Guid Lock { get; set; }

        public short Status { get; set; }

        public string RestorerId { get; set; }

        public DateTime? NextTimerTime { get; set; }

        public DateTime? NextServiceTimerTime { get; set; }

        public DateTime? LastAliveSignal { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "RuntimeId" => RuntimeId,
                "Lock" => Lock,
                "Status" => Status,
                "RestorerId" => RestorerId,
                "NextTimerTime" => NextTimerTime,
                "NextServiceTimerTime" => NextServiceTimerTime,
                "LastAliveSignal" => LastAliveSignal,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowRuntime", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "RuntimeId":
                    RuntimeId = (string)value;
                    break;
                case "Lock":
                    // A NULL lock reads as Guid.Empty; only a boxed Guid unboxes, and any other
                    // type throws InvalidCastException.
                    Lock = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "Status":
                    // Convert.ToInt16 accepts any number or numeric string within -32768..32767.
                    // An int 3 becomes 3, 40000 throws OverflowException, and null gives 0.
                    Status = Convert.ToInt16(value);
                    break;
                case "RestorerId":
                    RestorerId = (string)value;
                    break;
                case "NextTimerTime":
                    // Checked for null first, because Convert.ToDateTime(null) would return
                    // DateTime.MinValue instead of leaving the time unset.
                    NextTimerTime = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "NextServiceTimerTime":
                    NextServiceTimerTime = value == null ? null : Convert.ToDateTime(value);
                    break;
                case "LastAliveSignal":
                    LastAliveSignal = value == null ? null : Convert.ToDateTime(value);
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowRuntime", nameof(key));
            }
        }
    }
}
