/*
 * Declares the layout of the workflowapprovalhistory table for WorkflowApprovalHistoryEntity. Each
 * row is one approval entry of a process, keyed by a 16-byte binary Id and tied to its process
 * through ProcessId.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowapprovalhistory`.
    /// </summary>
    public class WorkflowApprovalHistory : DbObject<WorkflowApprovalHistoryEntity>
    {
        /// <summary>
        /// The table name and command timeout go to the base unchanged, and the columns are added
        /// after the base constructor has run.
        /// </summary>
        public WorkflowApprovalHistory(int commandTimeout) : base("workflowapprovalhistory", commandTimeout)
        {
            // State, trigger and commentary texts are LongText and declare no Size, and Sort is an
            // Int64 kept beside TransitionTime.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "IdentityId", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "AllowedTo", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TransitionTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "Sort", Type = MySqlDbType.Int64 },
                new ColumnInfo { Name = "InitialState", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "DestinationState", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TriggerName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Commentary", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
