/*
 * Builds workflow reports (per-scheme counts, transitions over a date range, and transition
 * statistics) by picking a backend-specific method from the runtime's persistence provider type.
 * For SQL Server, PostgreSQL, MySQL and Oracle, each method opens a connection and runs a stored
 * procedure or table function with the report name. It then maps every returned row to a report
 * object, unboxing numeric columns as the type that driver returns: int, long or decimal. For
 * MongoDB the schemes report is an aggregation pipeline, and the transitions report is handed to a
 * ReportService. The two public methods throw when the provider matches none of the handled types.
 */
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Services.MongoDB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// SQL Server scheme report: runs the WorkflowReportBySchemes stored procedure in the
        /// provider's schema and builds one item per row. The counts are unboxed with (int), so the
        /// procedure must return int columns. A bigint or NULL count would throw
        /// InvalidCastException rather than being converted.
        /// </summary>
        private static async Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(MSSQLProvider provider)
        {
            var res = new List<WorkflowReportBySchemes>();
            using (var connection = provider.OpenConnection())
            {
                // OpenConnection may hand back a connection that is already open, and calling
                // OpenAsync on an open ADO.NET connection throws. The state check makes the open
                // step happen at most once.
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                // The schema name is put into the bracketed procedure name rather than passed as a
                // parameter, so the procedure is looked up in that schema.
                using (var command = new SqlCommand { Connection = connection, CommandText = $"[{provider.SchemaName}].[WorkflowReportBySchemes]", CommandType = CommandType.StoredProcedure })
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // A result set with no rows leaves the list empty; the method never returns
                    // null.
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        res.Add(new WorkflowReportBySchemes
                        {
                            Code = (string)reader["Code"],
                            ProcessCount = (int)reader["ProcessCount"],
                            TransitionCount = (int)reader["TransitionCount"]
                        });
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// PostgreSQL variant: the report is a set-returning function, so it is called with SELECT
        /// * FROM rather than as a stored procedure.
        /// </summary>
        private static async Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(PostgreSQLProvider provider)
        {
            var res = new List<WorkflowReportBySchemes>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                // Double-quoted identifiers keep their exact case in PostgreSQL, so schema and
                // function names must match in case.
                using (var command = new NpgsqlCommand($"SELECT * FROM \"{provider.SchemaName}\".\"WorkflowReportBySchemes\"()", connection))
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // The counts arrive as bigint and are unboxed as long; unboxing them as
                        // int would throw.
                        res.Add(new WorkflowReportBySchemes
                        {
                            Code = (string)reader["Code"],
                            ProcessCount = (long)reader["ProcessCount"],
                            TransitionCount = (long)reader["TransitionCount"]
                        });
                    }
                }
            }

            return res;
        }
        private static async Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(MySQLProvider provider)
        {
            var res = new List<WorkflowReportBySchemes>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                // Unlike the SQL Server and PostgreSQL versions, the procedure name has no schema
                // prefix, so it resolves in the connection's current database.
                using (var command = new MySqlCommand("WorkflowReportBySchemes", connection) { CommandType = CommandType.StoredProcedure })
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        res.Add(new WorkflowReportBySchemes
                        {
                            Code = (string)reader["Code"],
                            ProcessCount = (long)reader["ProcessCount"],
                            TransitionCount = (long)reader["TransitionCount"]
                        });
                    }
                }
            }

            return res;
        }
        private static async Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(OracleProvider provider)
        {
            var res = new List<WorkflowReportBySchemes>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                // The Oracle report is a pipelined or table function read through table(), with no
                // schema qualifier, so it resolves in the session's default schema.
                using (var command = new Oracle.ManagedDataAccess.Client.OracleCommand("select * from table(WorkflowReportBySchemes())", connection) { CommandType = CommandType.Text })
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // Oracle NUMBER columns come back as decimal, so each count is first
                        // unboxed to decimal and then converted to long. Any fractional part would
                        // be truncated, for example 3.0 becomes 3.
                        res.Add(new WorkflowReportBySchemes
                        {
                            Code = (string)reader["Code"],
                            ProcessCount = (long)(decimal)reader["ProcessCount"],
                            TransitionCount = (long)(decimal)reader["TransitionCount"]
                        });
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// MongoDB variant: aggregates over the scheme collection so that every scheme document
        /// yields one report item, including schemes that have no processes.
        /// </summary>
        private static async Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(MongoDBProvider provider)
        {
            // First stage: for each scheme, counts process instances whose scheme's RootSchemeCode
            // equals the scheme Code, using SchemeCode when RootSchemeCode is null or missing.
            // Second stage: counts transition-history entries by going from entry to instance to
            // scheme and applying the same rule. When nothing matches, $count emits no document
            // and the lookup array is empty. The $project stage then uses $ifNull over
            // $arrayElemAt to turn that into 0. Entries whose instance or scheme is missing are
            // dropped by $unwind and are not counted.
            var pipeline = PipelineDefinition<WorkflowSchemeEx, WorkflowReportBySchemes>.Create(new[]
            {
                @"{
  $lookup: {
    from: ""WorkflowProcessInstance"",
    let: { code: ""$Code"" },
    pipeline: [
      {
        $lookup: {
          from: ""WorkflowProcessScheme"",
          localField: ""SchemeId"",
          foreignField: ""_id"",
          as: ""scheme""
        }
      },
      {
        $unwind: ""$scheme""
      },
      {
        $match: {
          $expr: {
            $eq: [
              { $ifNull: [""$scheme.RootSchemeCode"", ""$scheme.SchemeCode""] },
              ""$$code""
            ]
          }
        }
      },
      {
        $count: ""ProcessCount""
      }
    ],
    as: ""processInstances""
  }
}",
                @"{
  $lookup: {
    from: ""WorkflowProcessTransitionHistory"",
    let: { code: ""$Code"" },
    pipeline: [
      {
        $lookup: {
          from: ""WorkflowProcessInstance"",
          localField: ""ProcessId"",
          foreignField: ""_id"",
          as: ""instance""
        }
      },
      {
        $unwind: ""$instance""
      },
      {
        $lookup: {
          from: ""WorkflowProcessScheme"",
          localField: ""instance.SchemeId"",
          foreignField: ""_id"",
          as: ""scheme""
        }
      },
      {
        $unwind: ""$scheme""
      },
      {
        $match: {
          $expr: {
            $eq: [
              { $ifNull: [""$scheme.RootSchemeCode"", ""$scheme.SchemeCode""] },
              ""$$code""
            ]
          }
        }
      },
      {
        $count: ""TransitionCount""
      }
    ],
    as: ""transitionHistory""
  }
}",
                @"{
  $project: {
    _id: 0,
    Code: 1,
    ProcessCount: {
      $ifNull: [{ $arrayElemAt: [""$processInstances.ProcessCount"", 0] }, 0]
    },
    TransitionCount: {
      $ifNull: [{ $arrayElemAt: [""$transitionHistory.TransitionCount"", 0] }, 0]
    }
  }
}"
            });

            // The collection is read as WorkflowSchemeEx and the pipeline output is deserialized
            // straight into WorkflowReportBySchemes. The projected field names Code, ProcessCount
            // and TransitionCount must match that class.
            var workflowSchemes = await provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme").AggregateAsync(pipeline).ConfigureAwait(false);
            return await workflowSchemes.ToListAsync().ConfigureAwait(false);

        }

        /// <summary>
        /// Chooses the backend method by pattern-matching the runtime's provider, testing cases
        /// from top to bottom and taking the first match. The method is not async, so an
        /// unsupported provider throws at call time instead of returning a faulted task.
        /// </summary>
        public static  Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(WorkflowRuntime wfruntime, DateTime from, DateTime to, int period)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider p:
                    return WorkflowReportByTransitionsAsync(p, from, to, period);
                case PostgreSQLProvider p:
                    return WorkflowReportByTransitionsAsync(p, from, to, period);
                case MySQLProvider p:
                    return WorkflowReportByTransitionsAsync(p, from, to, period);
                case OracleProvider p:
                    return WorkflowReportByTransitionsAsync(p, from, to, period);
                case MongoDBProvider p:
                    return WorkflowReportByTransitionsAsync(p, from, to, period);
            }

            throw new Exception("This provider is unsupported!");
        }
        /// <summary>
        /// SQL Server transitions report: passes the range and period to the stored procedure as
        /// typed parameters named from, to and period. These names must match the procedure's
        /// parameter names.
        /// </summary>
        private static async Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(MSSQLProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var res = new List<WorkflowReportByTransitions>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                using (var command = new SqlCommand($"[{provider.SchemaName}].[WorkflowReportByTransitions]", connection) { CommandType = CommandType.StoredProcedure })
                {
                    var param1 = new SqlParameter("from", SqlDbType.DateTime) { Value = from };
                    command.Parameters.Add(param1);
                    var param2 = new SqlParameter("to", SqlDbType.DateTime) { Value = to };
                    command.Parameters.Add(param2);
                    var param3 = new SqlParameter("period", SqlDbType.Int) { Value = period };
                    command.Parameters.Add(param3);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Date is a direct cast and throws on NULL. SchemeCode becomes null on
                            // NULL. Count uses "as int?", so NULL, or any type other than int such
                            // as bigint, silently becomes 0 instead of throwing.
                            res.Add(new WorkflowReportByTransitions()
                            {
                                Date = ((DateTime)reader["Date"]),
                                SchemeCode = reader["SchemeCode"] as string,
                                Count = ((reader["Count"] as int?) ?? 0)
                            });
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// PostgreSQL transitions report: calls the function with named placeholders. Here the
        /// parameter names are datefrom and dateto rather than from and to, and they must match the
        /// placeholders in the command text.
        /// </summary>
        private static async Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(PostgreSQLProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var res = new List<WorkflowReportByTransitions>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                using (var command = new NpgsqlCommand($"SELECT * FROM \"{provider.SchemaName}\".\"WorkflowReportByTransitions\"(@datefrom, @dateto, @period)", connection))
                {
                    // NpgsqlDbType.Timestamp is timestamp without time zone, so the DateTime
                    // values are sent without any time-zone conversion.
                    var param1 = new NpgsqlParameter("datefrom", NpgsqlDbType.Timestamp) { Value = from };
                    command.Parameters.Add(param1);
                    var param2 = new NpgsqlParameter("dateto", NpgsqlDbType.Timestamp) { Value = to };
                    command.Parameters.Add(param2);
                    var param3 = new NpgsqlParameter("period", NpgsqlDbType.Integer) { Value = period };
                    command.Parameters.Add(param3);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Count is read as long?, so a NULL or a non-bigint value gives 0.
                            res.Add(new WorkflowReportByTransitions()
                            {
                                Date = ((DateTime)reader["Date"]),
                                SchemeCode = reader["SchemeCode"] as string,
                                Count = ((reader["Count"] as long?) ?? 0)
                            });
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// MySQL transitions report: for a stored procedure call, MySqlConnector matches parameters
        /// by name, so datefrom, dateto and period must match the procedure's declared parameter
        /// names.
        /// </summary>
        private static async Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(MySQLProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var res = new List<WorkflowReportByTransitions>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                using (var command = new MySqlCommand("WorkflowReportByTransitions", connection) { CommandType = CommandType.StoredProcedure })
                {
                    var param1 = new MySqlParameter("datefrom", MySqlDbType.DateTime) { Value = from };
                    command.Parameters.Add(param1);
                    var param2 = new MySqlParameter("dateto", MySqlDbType.DateTime) { Value = to };
                    command.Parameters.Add(param2);
                    var param3 = new MySqlParameter("period", MySqlDbType.Int32) { Value = period };
                    command.Parameters.Add(param3);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Counts arrive as long; any other type or NULL falls back to 0
                            // through the as-cast.
                            res.Add(new WorkflowReportByTransitions()
                            {
                                Date = ((DateTime)reader["Date"]),
                                SchemeCode = reader["SchemeCode"] as string,
                                Count = ((reader["Count"] as long?) ?? 0)
                            });
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// Oracle transitions report: calls the table function with bind variables. ODP.NET binds
        /// by position unless BindByName is set, so the three Add calls below must stay in the
        /// function's argument order.
        /// </summary>
        private static async Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(OracleProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var res = new List<WorkflowReportByTransitions>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                using (var command = new Oracle.ManagedDataAccess.Client.OracleCommand("select * from table(WorkflowReportByTransitions(:datefrom, :dateto, :period))", connection) { CommandType = CommandType.Text })
                {
                    // OracleDbType.Date holds values to whole seconds, so fractional seconds in
                    // from and to are not sent.
                    var param1 = new Oracle.ManagedDataAccess.Client.OracleParameter("datefrom", Oracle.ManagedDataAccess.Client.OracleDbType.Date) { Value = from };
                    command.Parameters.Add(param1);
                    var param2 = new Oracle.ManagedDataAccess.Client.OracleParameter("dateto", Oracle.ManagedDataAccess.Client.OracleDbType.Date) { Value = to };
                    command.Parameters.Add(param2);
                    var param3 = new Oracle.ManagedDataAccess.Client.OracleParameter("period", Oracle.ManagedDataAccess.Client.OracleDbType.Int32) { Value = period };
                    command.Parameters.Add(param3);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Count arrives as a NUMBER, read as decimal? and converted to long.
                            // NULL or a non-decimal value gives 0.
                            res.Add(new WorkflowReportByTransitions()
                            {
                                Date = ((DateTime)reader["Date"]),
                                SchemeCode = reader["SchemeCode"] as string,
                                Count = (long)((reader["Count"] as decimal?) ?? 0)
                            });
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// MongoDB transitions report: creates a ReportService for this provider on each call and
        /// returns its task unchanged, without awaiting here.
        /// </summary>
        private static Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(MongoDBProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var service = new ReportService(provider);
            return service.WorkflowReportByTransitionsAsync(from, to, period);
        }

        /// <summary>
        /// Statistics report dispatcher; it follows the same type-matching order and
        /// unsupported-provider behaviour as the transitions dispatcher above.
        /// </summary>
        public static  Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(WorkflowRuntime wfruntime, DateTime from, DateTime to, int period)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider p:
                    return WorkflowReportByStatsAsync(p, from, to, period);
                case PostgreSQLProvider p:
                    return WorkflowReportByStatsAsync(p, from, to, period);
                case MySQLProvider p:
                    return WorkflowReportByStatsAsync(p, from, to, period);
                case OracleProvider p:
                    return WorkflowReportByStatsAsync(p, from, to, period);
                case MongoDBProvider p:
                    return WorkflowReportByStatsAsync(p, from, to, period);
            }

            throw new Exception("This provider is unsupported!");
        }
        /// <summary>
        /// SQL Server statistics report: same stored-procedure call and parameters as the
        /// transitions report, but each row also carries an operation type, a success flag and
        /// duration aggregates.
        /// </summary>
        private static async Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(MSSQLProvider provider,
            DateTime from,
            DateTime to,
            int period)
        {
            var res = new List<WorkflowReportByStats>();
            using (var connection = provider.OpenConnection())
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync().ConfigureAwait(false);

                using (var command = new SqlCommand($"[{provider.SchemaName}].[WorkflowReportByStats]", connection) { CommandType = CommandType.StoredProcedure })
                {
                    var param1 = new SqlParameter("from", SqlDbType.DateTime) { Value = from };
                    command.Parameters.Add(param1);
                    var param2 = new SqlParameter("to", SqlDbType.DateTime) { Value = to };
                    command.Parameters.Add(param2);
                    var param3 = new SqlParameter("period", SqlDbType.Int) { Value = period };
                    command.Parameters.Add(param3);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Nullable columns get defaults. IsSuccess is true unless the column
                            // holds a bool, so a NULL counts as success. Count and the three
                            // duration fields become 0 unless the value is a boxed int, so a NULL
                            // duration, or one returned as bigint or decimal, reads as 0. Date is
                            // cast directly and throws on NULL.
                            res.Add(new WorkflowReportByStats()
                            {
                                Date = (DateTime)reader["Date"],
                                SchemeCode = reader["SchemeCode"] as string,
                                Type = reader["Type"] as string,
                                IsSuccess = (reader["IsSuccess"] is bool b ? b : true),
                                Count = ((reader["Count"] as int?) ?? 0),
                                DurationAVG = (reader["DurationAVG"] is int ? (int)reader["DurationAVG"] : 0),
                                DurationMAX = (reader["DurationMAX"] is int ? (int)reader["DurationMAX"] : 0),
                                DurationMIN = (reader["DurationMIN"] is int ? (int)reader["DurationMIN"] : 0)
                            });
                        }
                    }
                }
            }

            return res;
        }

    }
}
