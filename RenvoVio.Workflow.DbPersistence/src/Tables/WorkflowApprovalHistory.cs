/*
 * Describes the WorkflowApprovalHistory table for WorkflowApprovalHistoryEntity rows. The
 * constructor hands schema, table name and command timeout to the DbObject base, then registers
 * the table's eleven columns with their SQL types and sizes.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowApprovalHistory".
    /// </summary>
    public class WorkflowApprovalHistory : DbObject<WorkflowApprovalHistoryEntity>
    {
        /// <summary>
        /// Only the table name is fixed here, so the same class works for whichever schema the
        /// caller passes.
        /// </summary>
        public WorkflowApprovalHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowApprovalHistory", commandTimeout)
        {
            // Id is the only column flagged IsKey. Size -1 on an NVarChar column is the SqlClient
            // convention for NVARCHAR(MAX). Sort is a BigInt, so values beyond the Int32 range
            // still fit.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "IdentityId", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "AllowedTo", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TransitionTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "Sort", Type = SqlDbType.BigInt },
                new ColumnInfo { Name = "InitialState", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "DestinationState", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TriggerName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Commentary", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
