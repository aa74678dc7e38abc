/*
 * Maps workflowprocesstimer onto WorkflowProcessTimerEntity: each row is a named timer of a
 * process, with its NextExecutionDateTime and an Ignore flag.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocesstimer`.
    /// </summary>
    public class WorkflowProcessTimer : DbObject<WorkflowProcessTimerEntity>
    {
        public WorkflowProcessTimer(int commandTimeout) : base("workflowprocesstimer", commandTimeout)
        {
            // Both ProcessId and RootProcessId are kept, so a timer row carries its tree's root
            // without a join to workflowprocessinstance.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "RootProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "Name", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "NextExecutionDateTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "Ignore", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
