/*
 * Reads MySQL workflowprocesstransitionhistory rows as process id and executor identity id pairs;
 * the process id travels as a byte array in both directions.
 */
using MySql.Data.MySqlClient;
using System;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
    public class WorkflowOutbox : RenvoVio.Workflow.MySQL.DbObject<WorkflowOutbox>
    {
        static WorkflowOutbox()
        {
            DbTableName = "workflowprocesstransitionhistory";
        }

        public WorkflowOutbox()
        {
            // Only ProcessId is binary; ExecutorIdentityId is VarChar with Size -1, and neither
            // column is a key.
            DBColumns.AddRange(new RenvoVio.Workflow.MySQL.ColumnInfo[]
            {
                new RenvoVio.Workflow.MySQL.ColumnInfo(){Name = "ProcessId",Type = MySqlDbType.Binary},
                new RenvoVio.Workflow.MySQL.ColumnInfo(){Name= "ExecutorIdentityId",Type = MySqlDbType.VarChar,Size = -1}
            });
        }

        public Guid ProcessId { get; set; }

        public string ExecutorIdentityId { get; set; }

        public override object GetValue(string key)
        {
            switch (key)
            {
                case "ProcessId":
                    // Round trip: a Guid written with ToByteArray and read back with new
                    // Guid(bytes) gives the same Guid, since both use the same byte order.
                    return ProcessId.ToByteArray();
                case "ExecutorIdentityId":
                    return ExecutorIdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "ProcessId":
                    // A non-array value throws InvalidCastException, and an array that is not 16
                    // bytes long throws ArgumentException.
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
