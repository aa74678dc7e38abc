/*
 * Writes Guid values as binary bytes when the parameter is a MySqlConnector parameter, and hands
 * every other parameter type to the base GuidHandler.
 */
using System;
using MySqlConnector;
using System.Data;
using RenvoVio.DataEngine.Sql.TypeHandlers;

namespace RenvoVio.Workflow.Api.Mysql.TypeHandlers
{
    internal class WorkflowGuidHandler : GuidHandler
    {
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            if (parameter is MySqlParameter sqlParameter)
            {
                // Both type properties are set to Binary, and the value is Guid.ToByteArray's 16
                // bytes in .NET's mixed-endian order.
                sqlParameter.DbType = DbType.Binary;
                sqlParameter.MySqlDbType = MySqlDbType.Binary;
                sqlParameter.Value = value.ToByteArray();
            }
            else
            {
                base.SetValue(parameter, value);
            }
        }
    }
}
