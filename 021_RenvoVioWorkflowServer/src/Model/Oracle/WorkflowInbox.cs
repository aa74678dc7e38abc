/*
 * Maps Oracle WorkflowInbox rows, each tying an identity id to a process, onto an object for the
 * DbObject base. Guid columns are Raw, so values are written as Guid.ToByteArray output and read
 * back with the Guid byte-array constructor.
 */
using Oracle.ManagedDataAccess.Client;
using System;

namespace RenvoVio.WorkflowServer.Model.Oracle
{
    public class WorkflowInbox : RenvoVio.Workflow.Oracle.DbObject<WorkflowInbox>
    {
        static WorkflowInbox()
        {
            DbTableName = "WorkflowInbox";
        }

        public WorkflowInbox()
        {
            // Id is the key; IdentityId is registered by name only, with no type.
            DBColumns.AddRange(new RenvoVio.Workflow.Oracle.ColumnInfo[]
            {
                new RenvoVio.Workflow.Oracle.ColumnInfo(){Name= "Id",Type = OracleDbType.Raw,IsKey=true},
                new RenvoVio.Workflow.Oracle.ColumnInfo(){Name= "ProcessId",Type = OracleDbType.Raw},
                new RenvoVio.Workflow.Oracle.ColumnInfo(){Name ="IdentityId"}
            });
        }

        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        /// <summary>
        /// Bytes follow Guid.ToByteArray, so the first eight differ in order from the Guid's
        /// hexadecimal text; any comparison against text must allow for this.
        /// </summary>
        public override object GetValue(string key)
        {
            switch (key)
            {
                case "Id":
                    return Id.ToByteArray();
                case "ProcessId":
                    return ProcessId.ToByteArray();
                case "IdentityId":
                    return IdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        /// <summary>
        /// Key values must arrive as 16-byte arrays; a null or non-string identity value becomes
        /// null.
        /// </summary>
        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    Id = new Guid((byte[])value);
                    return;
                case "ProcessId":
                    ProcessId = new Guid((byte[])value);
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
