/*
 * Declares the layout of the WorkflowServerProcessHistory table for the DbObject base and adds no
 * queries. Each row holds a ProcessId, an IdentityId, AllowedToEmployeeNames, a TransitionTime, an
 * InitialState, a DestinationState and a Command.
 */
using System.Data;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerProcessHistory : DbObject<WorkflowServerProcessHistoryEntity>
    {
        public WorkflowServerProcessHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerProcessHistory", commandTimeout)
        {
            // Order is the only column flagged IsVirtual. ORDER is a reserved word in T-SQL, so
            // any hand-written SQL must bracket it as [Order]. Every text column is unbounded
            // (Size -1).
            DBColumns.AddRange(new[]
                {
                        new ColumnInfo
                        {
                            // Id is the single key. ProcessId is not a key, so nothing in this
                            // mapping limits a process to one history row.
                            Name = "Id",
                            Type = SqlDbType.UniqueIdentifier,
                            IsKey = true
                        },
                        new ColumnInfo
                        {
                            Name = "ProcessId",
                            Type = SqlDbType.UniqueIdentifier
                        },
                        new ColumnInfo
                        {
                            Name = "IdentityId",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                             Name = "AllowedToEmployeeNames",
                             Type = SqlDbType.NVarChar,
                             Size = -1
                        },                        
                        new ColumnInfo
                        {
                            Name = "TransitionTime",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "Order",
                            Type = SqlDbType.BigInt,
                            IsVirtual = true
                        },
                        new ColumnInfo
                        {
                            Name = "InitialState",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "DestinationState",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "Command",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },                        
                    });
        }
    }
}
