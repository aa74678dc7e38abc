/*
 * Maps MySQL workflowinbox rows, each holding an identity id for a process, onto an object through
 * the DbObject column accessors. Guid columns are declared Binary, so GetValue returns byte arrays
 * and SetValue rebuilds Guids from them.
 */
using MySql.Data.MySqlClient;
using System;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
    public class WorkflowInbox : RenvoVio.Workflow.MySQL.DbObject<WorkflowInbox>
    {
        static WorkflowInbox()
        {
            DbTableName = "workflowinbox";
        }

        public WorkflowInbox()
        {
            // IdentityId is registered by name only, with no explicit type or size.
            DBColumns.AddRange(new RenvoVio.Workflow.MySQL.ColumnInfo[]
            {
                new RenvoVio.Workflow.MySQL.ColumnInfo(){Name= "Id",IsKey=true,  Type = MySqlDbType.Binary},
                new RenvoVio.Workflow.MySQL.ColumnInfo(){Name= "ProcessId",Type = MySqlDbType.Binary},
                new RenvoVio.Workflow.MySQL.ColumnInfo(){Name ="IdentityId"}
            });
        }

        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        public override object GetValue(string key)
        {
            switch (key)
            {
                case "Id":
                    // Guid.ToByteArray uses the .NET mixed-endian layout, so the first three
                    // groups are byte-swapped relative to the text form; SetValue reverses this
                    // with the Guid(byte[]) constructor.
                    return Id.ToByteArray();
                case "ProcessId":
                    return ProcessId.ToByteArray();
                case "IdentityId":
                    return IdentityId;
                default:
                    throw new Exception($"Column {key} is not exists");
            }
        }

        public override void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // The value must be a 16-byte array; another length throws ArgumentException,
                    // and another type throws InvalidCastException.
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
