/*
 * Reads SQL Server WorkflowProcessTransitionHistory rows as pairs of process id and executor
 * identity id, exposed through the DbObject column accessors.
 */
using System;
using System.Data;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowOutbox : RenvoVio.Workflow.DbPersistence.DbObject<WorkflowOutbox>
    {
        /// <summary>
        /// The table name is set once per type, in the static constructor, before any instance
        /// exists.
        /// </summary>
        static WorkflowOutbox()
        {
            DbTableName = "WorkflowProcessTransitionHistory";
        }

        public WorkflowOutbox()
        {
            // Unlike the inbox mapping, no column is marked as key; only these two columns are
            // mapped.
            DBColumns.AddRange(new RenvoVio.Workflow.DbPersistence.ColumnInfo[]
            {
                new RenvoVio.Workflow.DbPersistence.ColumnInfo(){Name = "ProcessId",Type = SqlDbType.UniqueIdentifier},
                new RenvoVio.Workflow.DbPersistence.ColumnInfo(){Name= "ExecutorIdentityId",Type = SqlDbType.NVarChar,Size = -1}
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
        /// ProcessId needs a boxed Guid; a non-string executor value becomes null.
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
