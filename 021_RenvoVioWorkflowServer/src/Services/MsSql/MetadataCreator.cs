/*
 * Supplies SQL Server connections and commands to the base class, with a probe that counts tables
 * named WorkflowInbox in the dbo schema, so the scripts run only where that table is missing.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace RenvoVio.WorkflowServer.Services.MsSql
{
    [Obsolete("This class will be removed. Use the RunMigrations and RunCustomMigration methods of the WorkflowRuntime object.")]
    public class MetadataCreator : MetadataCreatorBase<SqlConnection, SqlCommand>
    {
        public MetadataCreator(string connectionString) : base(connectionString)
        {
        }

        protected override Func<string, SqlConnection> ConnectionFactory => s => new SqlConnection(s);
        protected override Func<string, SqlConnection, SqlCommand> CommandFactory => (s, connection) => new SqlCommand(s, connection);
        /// <summary>
        /// COUNT comes back as an int here, which the base class reads in its int branch.
        /// </summary>
        protected override string CommandText => $"SELECT Count(t.table_name) FROM INFORMATION_SCHEMA.TABLES t WHERE t.TABLE_SCHEMA = 'dbo' AND t.table_name = 'WorkflowInbox'";
    }
}
