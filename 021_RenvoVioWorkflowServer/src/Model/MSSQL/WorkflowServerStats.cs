/*
 * Declares the WorkflowServerStats table layout for the DbObject base and adds no queries. Each
 * row carries a text Type, a DateFrom–DateTo span, an integer Duration, an IsSuccess flag and a
 * ProcessId.
 */
using System.Data;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerStats : DbObject<WorkflowServerStatsEntity>
    {
        public WorkflowServerStats(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerStats", commandTimeout)
        {
            DBColumns.AddRange(new[]
                {
                        new ColumnInfo
                        {
                            // Id is the sole key, and Type is unbounded text (Size -1). Duration
                            // is stored as a plain Int apart from DateFrom and DateTo, so nothing
                            // in this mapping derives it from them.
                            Name = "Id",
                            Type = SqlDbType.UniqueIdentifier,
                            IsKey = true
                        },
                        new ColumnInfo
                        {
                            Name = "Type",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "DateFrom",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "DateTo",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "Duration",
                            Type = SqlDbType.Int
                        },
                        new ColumnInfo
                        {
                            Name = "IsSuccess",
                            Type = SqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "ProcessId",
                            Type = SqlDbType.UniqueIdentifier,
                        }
                    });
        }
    }
}
