/*
 * Reads PostgreSQL WorkflowProcessTransitionHistory rows as process id and executor identity id
 * pairs, keeping the process id as a Guid for the Uuid column.
 */
using NpgsqlTypes;
using System;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    public class WorkflowOutbox : RenvoVio.Workflow.PostgreSQL.DbObject<WorkflowOutbox>
    {
        static WorkflowOutbox()
        {
            DbTableName = "WorkflowProcessTransitionHistory";
        }

        public WorkflowOutbox()
        {
            // ExecutorIdentityId is Varchar with Size -1; no column is marked as key.
            DBColumns.AddRange(new RenvoVio.Workflow.PostgreSQL.ColumnInfo[]
            {
                new RenvoVio.Workflow.PostgreSQL.ColumnInfo(){Name = "ProcessId",Type = NpgsqlDbType.Uuid},
                new RenvoVio.Workflow.PostgreSQL.ColumnInfo(){Name= "ExecutorIdentityId",Type = NpgsqlDbType.Varchar, Size = -1}
            });
        }

        public Guid ProcessId { get; set; }

        public string ExecutorIdentityId { get; set; }

        /// <summary>
        /// Only the two registered names are accepted; any other throws.
        /// </summary>
        public override object GetValue(string key)
        {
            switch (key)
            {
                case "ProcessId":
                    return ProcessId;
                case "ExecutorIdentityId":
                    return ExecutorIdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        /// <summary>
        /// ProcessId needs a boxed Guid; a null or non-string executor value is stored as null.
        /// </summary>
        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "ProcessId":
                    ProcessId = (Guid)value;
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
