/*
 * Binds bool parameters for Oracle as the one-character strings "1" or "0", so true is sent as
 * "1". Any other parameter type falls back to the base BooleanHandler.
 */
using System.Data;
using RenvoVio.DataEngine.Sql.TypeHandlers;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.Workflow.Api.Oracle.TypeHandlers
{
    internal class WorkflowBooleanHandler : BooleanHandler
    {
        public override void SetValue(IDbDataParameter parameter, bool value)
        {
            if (parameter is OracleParameter oraParam)
            {
                oraParam.DbType = DbType.Binary;
                oraParam.OracleDbType = OracleDbType.Char;
                oraParam.Value = value ? "1" : "0";
                return;
            }

            base.SetValue(parameter, value);
        }
    }
}
