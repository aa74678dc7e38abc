/*
 * Describes the WorkflowProcessTimer table for WorkflowProcessTimerEntity rows, passing schema,
 * table name and command timeout to the base and listing seven columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessTimer".
    /// </summary>
    public class WorkflowProcessTimer : DbObject<WorkflowProcessTimerEntity>
    {
        public WorkflowProcessTimer(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessTimer", commandTimeout)
        {
            // Id is the key. Each row carries both ProcessId and RootProcessId. Name is
            // NVARCHAR(MAX), NextExecutionDateTime is DateTime2 and Ignore is a Bit flag.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "RootProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "Name", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "NextExecutionDateTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "Ignore", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
