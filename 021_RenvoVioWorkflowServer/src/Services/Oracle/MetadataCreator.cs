/*
 * Adapts the script runner to Oracle, probing the current schema for a WORKFLOWINBOX table. Each
 * script file is split into separate commands at marker lines, and each piece runs on the shared
 * connection.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Services.Oracle
{
    [Obsolete("This class will be removed. Use the RunMigrations and RunCustomMigration methods of the WorkflowRuntime object.")]
    public class MetadataCreator : MetadataCreatorBase<OracleConnection, OracleCommand>
    {
        public MetadataCreator(string connectionString) : base(connectionString)
        {
        }

        protected override Func<string, OracleConnection> ConnectionFactory => s => new OracleConnection(s);
        protected override Func<string, OracleConnection, OracleCommand> CommandFactory => (s, connection) => new OracleCommand(s, connection);
        /// <summary>
        /// Oracle keeps unquoted names in upper case, hence WORKFLOWINBOX; COUNT arrives as a
        /// decimal.
        /// </summary>
        protected override string CommandText => $"SELECT Count(object_name) FROM all_objects WHERE owner = sys_context('USERENV', 'current_schema') AND object_type = 'TABLE' AND object_name = 'WORKFLOWINBOX'";

        protected override void ExecuteScript(string script, OracleConnection connection)
        {
            using (StringReader reader = new StringReader(script))
            {
                StringBuilder commandBuilder = new StringBuilder();
                string line;

                // Lines are trimmed; blank lines and other lines starting with -- are dropped, and
                // the kept lines are joined with newlines.
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    bool isEndOfScript = line.Equals( "--eos");
                    // A --eos or --eof line ends a command; for --eos the last character of the
                    // collected text is cut, e.g. "DROP TABLE T;" runs as "DROP TABLE T", while
                    // --eof sends the text unchanged.
                    if (isEndOfScript || line.Equals( "--eof"))
                    {
                        string str = commandBuilder.ToString();
                        string query = isEndOfScript ? str.Substring(0, str.Length - 1) : str;

                        OracleCommand command = new OracleCommand(query, connection);
                        // Clearing starts the next command empty; any text after the last marker
                        // is never run.
                        commandBuilder.Clear();
                        command.ExecuteNonQuery();
                    }
                    else if (line.Length > 0 && !line.StartsWith("--"))
                    {
                        if (commandBuilder.Length > 0)
                            commandBuilder.Append(Environment.NewLine);
                        commandBuilder.Append(line);
                    }
                }
            }
        }
    }
}
