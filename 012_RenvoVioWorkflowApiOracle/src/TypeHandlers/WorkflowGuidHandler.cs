/*
 * Binds Guid parameters for Oracle as RAW bytes from Guid.ToByteArray. Those are 16 bytes, with
 * the first three groups little-endian. Non-Oracle parameters fall back to the base GuidHandler.
 */
using System;
using System.Data;
using RenvoVio.DataEngine.Sql.TypeHandlers;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.Workflow.Api.Oracle.TypeHandlers
{
    internal class WorkflowGuidHandler : GuidHandler
    {
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            if (parameter is OracleParameter oraParam)
            {
                oraParam.DbType = DbType.Binary;
                oraParam.OracleDbType = OracleDbType.Raw;
                oraParam.Value = value.ToByteArray();
                return;
            }

            base.SetValue(parameter, value);
        }
    }
}
