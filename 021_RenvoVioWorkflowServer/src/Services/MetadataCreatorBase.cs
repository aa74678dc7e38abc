/*
 * Creates database schema by running script files from a folder, but only when a probe query
 * reports a count of zero. CreateMetadataIfNotExists opens one connection from the stored
 * connection string through ConnectionFactory and runs CommandText as a scalar count. When the
 * count is zero, it runs each file of the folder, in path order, through ExecuteScript on that
 * same connection. Subclasses supply the factories and the probe text, and may override how one
 * script's text is run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.Common;

namespace RenvoVio.WorkflowServer.Services
{
    [Obsolete("This class will be removed. Use the RunMigrations and RunCustomMigration methods of the WorkflowRuntime object.")]
    public abstract class MetadataCreatorBase<TConnection, TCommand>
        where TConnection : DbConnection
        where TCommand : DbCommand
    {
        /// <summary>
        /// Set once in the constructor; each call to CreateMetadataIfNotExists opens a fresh
        /// connection with it.
        /// </summary>
        private readonly string _connectionString;

        public MetadataCreatorBase(string connectionString)
        {
            _connectionString = connectionString;
        }

        protected abstract Func<string, TConnection> ConnectionFactory { get; }
        protected abstract Func<string, TConnection, TCommand> CommandFactory { get; }
        
        protected abstract string CommandText { get; }

        /// <summary>
        /// Runs a whole file's text as one command; subclasses override this when a file must be
        /// split or run another way.
        /// </summary>
        protected virtual void ExecuteScript(string script, TConnection connection)
        {
            using (var command = CommandFactory(script, connection))
            {
                (command as DbCommand).ExecuteNonQuery();
            }
        }
        
        public void CreateMetadataIfNotExists(string scriptsPath)
        {
            using (TConnection connection = ConnectionFactory(_connectionString))
            {
                // Skips Open when the factory hands back a connection that is already open.
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (var command = CommandFactory(CommandText, connection))
                {
                    var scalarResult = command.ExecuteScalar();
                    long count = 0;
                    // Providers return COUNT in different types, e.g. SqlClient gives int, MySQL
                    // and PostgreSQL a long, Oracle a decimal; any other type, including null,
                    // throws.
                    if (scalarResult is int intResult)
                        count = intResult;
                    else if (scalarResult is long longResult)
                        count = longResult;
                    else if (scalarResult is decimal decimalResult)
                        count = (long) decimalResult;
                    else
                        throw new Exception($"Unprocessable count command response {scalarResult?.GetType()}");

                    command.Dispose();

                    // Any nonzero count skips every script, so the probe table alone decides
                    // whether the schema counts as present.
                    if (count == 0)
                    {
                        // Takes every file directly in the folder, with no extension filter and no
                        // subfolders.
                        IEnumerable<string> batchScriptFiles = Directory.GetFiles(scriptsPath);
                        // Ordinal sort on the full path, so files need sortable prefixes, e.g.
                        // 01_a.sql runs before 02_b.sql, but 10_c.sql would sort before 2_d.sql.
                        IEnumerable<string> sortedScripts = batchScriptFiles.OrderBy(x => x);
                        foreach (string file in sortedScripts)
                        {
                            string script = File.ReadAllText(file);
                            ExecuteScript(script, connection);
                        }
                    }
                }
            }
        }

    }
}
