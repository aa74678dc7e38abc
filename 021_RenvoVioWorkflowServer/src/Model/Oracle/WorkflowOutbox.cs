/*
 * Reads Oracle transition-history rows from the table named WorkflowProcessTransitionH as process
 * id and executor identity id pairs, handling the process id as Raw bytes.
 */
using Oracle.ManagedDataAccess.Client;
using System;

namespace RenvoVio.WorkflowServer.Model.Oracle
{
    public class WorkflowOutbox : RenvoVio.Workflow.Oracle.DbObject<WorkflowOutbox>
    {
        static WorkflowOutbox()
        {
            DbTableName = "WorkflowProcessTransitionH";
        }

        public WorkflowOutbox()
        {
            // ExecutorIdentityId sets Size -1 but no type, and no column is a key.
            DBColumns.AddRange(new RenvoVio.Workflow.Oracle.ColumnInfo[]
            {
                new RenvoVio.Workflow.Oracle.ColumnInfo(){Name = "ProcessId",Type = OracleDbType.Raw},
                new RenvoVio.Workflow.Oracle.ColumnInfo(){Name= "ExecutorIdentityId",Size = -1}
            });
        }

        public Guid ProcessId { get; set; }

        public string ExecutorIdentityId { get; set; }

        /// <summary>
        /// ProcessId is returned as a new 16-byte array on every call.
        /// </summary>
        public override object GetValue(string key)
        {
            switch (key)
            {
                case "ProcessId":
                    return ProcessId.ToByteArray();
                case "ExecutorIdentityId":
                    return ExecutorIdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        /// <summary>
        /// Setting ProcessId needs a 16-byte array; a non-string executor value is stored as null.
        /// </summary>
        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "ProcessId":
                    ProcessId = new Guid((byte[]) value);
                    return;
                case "ExecutorIdentityId":
                    ExecutorIdentityId = value as System.String;
                    return;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }
    }
}
