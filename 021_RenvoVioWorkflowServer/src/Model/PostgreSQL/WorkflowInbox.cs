/*
 * Maps PostgreSQL WorkflowInbox rows, each linking a process to an identity id, onto an object for
 * the DbObject base. Guid columns use the Uuid type, so unlike the MySQL and Oracle mappings, Guid
 * values pass through unchanged.
 */
using NpgsqlTypes;
using System;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    public class WorkflowInbox : RenvoVio.Workflow.PostgreSQL.DbObject<WorkflowInbox>
    {
        static WorkflowInbox()
        {
            DbTableName = "WorkflowInbox";
        }

        public WorkflowInbox()
        {
            // Id is the key column; IdentityId has no explicit type.
            DBColumns.AddRange(new RenvoVio.Workflow.PostgreSQL.ColumnInfo[]
            {
                new RenvoVio.Workflow.PostgreSQL.ColumnInfo(){Name= "Id",Type = NpgsqlDbType.Uuid,IsKey=true},
                new RenvoVio.Workflow.PostgreSQL.ColumnInfo(){Name= "ProcessId",Type = NpgsqlDbType.Uuid},
                new RenvoVio.Workflow.PostgreSQL.ColumnInfo(){Name ="IdentityId"}
            });
        }

        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        /// <summary>
        /// Returns the Guid properties boxed as Guid; a column name that is not registered throws.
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
        /// Key values must already be Guids, as Npgsql reads uuid columns; a byte array would fail
        /// the cast.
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
