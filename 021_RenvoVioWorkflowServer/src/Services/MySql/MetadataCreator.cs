/*
 * Adapts the script runner to MySQL through MySqlConnector, probing the current database for a
 * table named workflowinbox and running each script file as a single command.
 */
using MySqlConnector;
using System;

namespace RenvoVio.WorkflowServer.Services.MySql
{
    [Obsolete("This class will be removed. Use the RunMigrations and RunCustomMigration methods of the WorkflowRuntime object.")]
    public class MetadataCreator : MetadataCreatorBase<MySqlConnection, MySqlCommand>
    {
        public MetadataCreator(string connectionString) : base(connectionString)
        {
        }


        protected override Func<string, MySqlConnection> ConnectionFactory => s => new MySqlConnection(s);
        protected override Func<string, MySqlConnection, MySqlCommand> CommandFactory => (s, connection) => new MySqlCommand(s, connection);
        /// <summary>
        /// DATABASE() limits the probe to the database the connection string selects; COUNT comes
        /// back as a long.
        /// </summary>
        protected override string CommandText => $"SELECT Count(t.TABLE_NAME) FROM information_schema.TABLES t WHERE t.table_schema = DATABASE() AND t.table_name = 'workflowinbox'";

        /// <summary>
        /// Builds the command directly instead of through CommandFactory, with the same effect as
        /// the base version.
        /// </summary>
        protected override void ExecuteScript(string script, MySqlConnection connection)
        {
            // MySqlConnector runs a text of many statements in one command, so a file may hold
            // many statements.
            using var command = new MySqlCommand(script, connection);
            command.ExecuteNonQuery();
        }
    }
}
