/*
 * Describes the WorkflowProcessInstance table to the DbObject base for
 * WorkflowProcessInstanceEntity rows. The base constructor receives the schema name, the table
 * name and the command timeout. The constructor body then appends the full column list to
 * DBColumns, with each column's Npgsql type.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstance".
    /// </summary>
    public class WorkflowProcessInstance : DbObject<WorkflowProcessInstanceEntity>
    {
        public WorkflowProcessInstance(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstance", commandTimeout)
        {
            // Only Id is flagged as key. SchemeId, ParentProcessId and RootProcessId are unflagged
            // uuid columns. PreviousState, PreviousActivity and their ForDirect and ForReverse
            // variants are six separate text columns. TenantId is the only column here given a
            // Size, 1024.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "StateName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "ActivityName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "SchemeId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "PreviousState", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "PreviousStateForDirect", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "PreviousStateForReverse", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "PreviousActivity", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "PreviousActivityForDirect", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "PreviousActivityForReverse", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "ParentProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "RootProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "StartingTransition", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "SubprocessName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "CreationDate", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "LastTransitionDate", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "CalendarName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
