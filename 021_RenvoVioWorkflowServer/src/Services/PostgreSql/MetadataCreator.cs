/*
 * Adapts the script runner to PostgreSQL through Npgsql, probing the public schema for a table
 * named WorkflowInbox before any scripts run.
 */
using Npgsql;
using System;
using System.Data.Common;

namespace RenvoVio.WorkflowServer.Services.PostgreSql
{
    [Obsolete("This class will be removed. Use the RunMigrations and RunCustomMigration methods of the WorkflowRuntime object.")]
    public class MetadataCreator : MetadataCreatorBase<NpgsqlConnection, NpgsqlCommand>
    {
        public MetadataCreator(string connectionString) : base(connectionString)
        {
        }

        protected override Func<string, NpgsqlConnection> ConnectionFactory => s => new NpgsqlConnection(s);
        protected override Func<string, NpgsqlConnection, NpgsqlCommand> CommandFactory => (s, connection) => new NpgsqlCommand(s, connection);
        /// <summary>
        /// The name is compared exactly, so it matches a table created under the quoted mixed-case
        /// name "WorkflowInbox"; COUNT arrives as a long.
        /// </summary>
        protected override string CommandText => $"SELECT Count(t.table_name) FROM information_schema.TABLES t WHERE t.table_schema::text = 'public'::text AND t.table_name::text = 'WorkflowInbox'::text";

    }
}
