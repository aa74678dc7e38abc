/*
 * Maps SQL Server WorkflowInbox rows, each linking a process to one identity id, onto an object.
 * The static constructor names the table and the instance constructor registers the three columns.
 * GetValue and SetValue translate column names to properties for the DbObject base class.
 */
using System;
using System.Data;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowInbox : RenvoVio.Workflow.DbPersistence.DbObject<WorkflowInbox>
    {
        static WorkflowInbox()
        {
            DbTableName = "WorkflowInbox";
        }

        public WorkflowInbox()
        {
            // Id is the only key column; Size -1 on the NVarChar column means NVARCHAR(MAX) in SQL
            // Server.
            DBColumns.AddRange(new RenvoVio.Workflow.DbPersistence.ColumnInfo[]
            {
                new RenvoVio.Workflow.DbPersistence.ColumnInfo(){Name= "Id",Type = SqlDbType.UniqueIdentifier,IsKey=true},
                new RenvoVio.Workflow.DbPersistence.ColumnInfo(){Name= "ProcessId",Type = SqlDbType.UniqueIdentifier},
                new RenvoVio.Workflow.DbPersistence.ColumnInfo(){Name ="IdentityId",Type = SqlDbType.NVarChar, Size=-1}
            });
        }

        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        /// <summary>
        /// Guids are returned unchanged to match the uniqueidentifier columns; a name that is not
        /// registered throws.
        /// </summary>
        public override object GetValue(string key)
        {
            switch (key)
            {
                case "Id":
                    return Id;
                case "ProcessId":
                    return ProcessId;
                case "IdentityId":
                    return IdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        /// <summary>
        /// Key values must already be Guids or the cast throws; a non-string identity value is
        /// stored as null.
        /// </summary>
        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    Id = (Guid) value;
                    return;
                case "ProcessId":
                    ProcessId = (Guid) value;
                    return;
                case "IdentityId":
                    IdentityId = value as System.String;
                    return;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }
    }
}
