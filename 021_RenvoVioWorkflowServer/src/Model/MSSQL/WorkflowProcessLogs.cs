/*
 * Maps the WorkflowServerProcessLogs table of the given schema, and reads or prunes its rows for
 * each process. The constructor registers nine column descriptions with the DbObject base. The
 * base's SelectAsync and ExecuteCommandNonQueryAsync then run the SQL composed here. The three
 * readers share one shape: they filter by ProcessId, can bound CreatedOn by a time, sort newest
 * first and can cap the row count. Every value travels as a SqlParameter; only the base's
 * ObjectName is spliced into the text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowProcessLogs : DbObject<WorkflowProcessLogsEntity>
    {
        /// <summary>
        /// Passes the schema, the table name and the timeout to the base. Id is the only key
        /// column, and every NVarChar column uses Size -1, the SqlClient marker for a MAX-length
        /// column.
        /// </summary>
        public WorkflowProcessLogs(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerProcessLogs", commandTimeout)
        {
            DBColumns.AddRange(new[]
                {
                        new ColumnInfo
                        {
                            Name = "Id",
                            Type = SqlDbType.UniqueIdentifier,
                            IsKey = true
                        },
                        new ColumnInfo
                        {
                            Name = "ProcessId",
                            Type = SqlDbType.UniqueIdentifier
                        },
                        new ColumnInfo
                        {
                            Name = "CreatedOn",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "Timestamp",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "SchemeCode",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "Message",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "Properties",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "Exception",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "TenantId",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        }
                    });
        }

        /// <summary>
        /// Returns every log row of one process, with no time bound, no limit and no ORDER BY, so
        /// the rows come back in whatever order SQL Server yields.
        /// </summary>
        public async Task<WorkflowProcessLogsEntity[]> GetAsync(SqlConnection connection, Guid processId)
        {
            var parameters = new List<SqlParameter>();
            string selectQuery = $"SELECT * from {ObjectName} where [ProcessId] = @ProcessId";

            parameters.Add(new SqlParameter("ProcessId", SqlDbType.UniqueIdentifier)
            {
                Value = processId
            });

            return await SelectAsync(connection, selectQuery, parameters.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a process's rows created strictly after time, newest first, capped at count
        /// rows. Because the sort is descending, the cap keeps the rows nearest to now, not those
        /// just after time: with 100 newer rows and count 10, the 10 most recent come back. A
        /// default time drops the bound and count 0 drops the cap, so (default, 0) returns every
        /// row of the process.
        /// </summary>
        public async Task<WorkflowProcessLogsEntity[]> GetLastAsync(SqlConnection connection, Guid processId, DateTime time, int count)
        {
            var parameters = new List<SqlParameter>();
            string selectQuery = $"SELECT * from {ObjectName} where [ProcessId] = @ProcessId";
            if (time != default(DateTime))
            {
                selectQuery += " AND [CreatedOn] > @time";
                parameters.Add(new SqlParameter("time", SqlDbType.DateTime)
                {
                    Value = time
                });
            }

            // In T-SQL, OFFSET/FETCH is valid only after an ORDER BY, so the sort must be appended
            // before the cap.
            selectQuery += " ORDER BY [CreatedOn] DESC";

            if (count != 0)
            {
                selectQuery += $" OFFSET 0 ROWS FETCH NEXT @count ROWS ONLY";
                parameters.Add(new SqlParameter("count", SqlDbType.Int)
                {
                    Value = count
                });
            }

            // Parameters bind by name, so adding ProcessId last still matches the @ProcessId
            // placed first in the text.
            parameters.Add(new SqlParameter("ProcessId", SqlDbType.UniqueIdentifier)
            {
                Value = processId
            });

            return await SelectAsync(connection, selectQuery, parameters.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as GetLastAsync with the bound reversed: it returns rows strictly before time,
        /// newest first. With count 10 it yields the ten entries just before time. A default time
        /// and count 0 again disable the bound and the cap.
        /// </summary>
        public async Task<WorkflowProcessLogsEntity[]> GetEarlyAsync(SqlConnection connection, Guid processId, DateTime time, int count)
        {
            var parameters = new List<SqlParameter>();
            string selectQuery = $"SELECT * from {ObjectName} where [ProcessId] = @ProcessId";
            if (time != default(DateTime))
            {
                selectQuery += " AND [CreatedOn] < @time";
                parameters.Add(new SqlParameter("time", SqlDbType.DateTime)
                {
                    Value = time
                });
            }

            selectQuery += " ORDER BY [CreatedOn] DESC";

            if (count != 0)
            {
                selectQuery += $" OFFSET 0 ROWS FETCH NEXT @count ROWS ONLY";
                parameters.Add(new SqlParameter("count", SqlDbType.Int)
                {
                    Value = count
                });
            }

            parameters.Add(new SqlParameter("ProcessId", SqlDbType.UniqueIdentifier)
            {
                Value = processId
            });

            return await SelectAsync(connection, selectQuery, parameters.ToArray()).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Deletes every log row of every process whose CreatedOn is strictly before date; a row
        /// stamped exactly at date stays. Any transaction given is handed to the base together with
        /// the command.
        /// </summary>
        public Task<int> DeleteOldEntriesAsync(SqlConnection connection, DateTime date, SqlTransaction transaction = null)
        {
            var parameter = new SqlParameter("date", SqlDbType.DateTime)
            {
                Value = date
            };

            return ExecuteCommandNonQueryAsync(connection, $"DELETE FROM {ObjectName} WHERE [CreatedOn] < @date", transaction, parameter);
        }
        
        /// <summary>
        /// Builds an empty DataTable with the same nine column names as the column list: Guid for
        /// the two ids, DateTime for the two dates and string for the text. The order differs from
        /// DBColumns, since Timestamp comes before CreatedOn and Exception before Properties.
        /// </summary>
        public static DataTable ToDataTable()
        {
            return new DataTable
            {
                Columns =
                    {
                        {"Id", typeof(Guid)},
                        {"ProcessId", typeof(Guid)},
                        {"Timestamp", typeof(DateTime)},
                        {"CreatedOn", typeof(DateTime)},
                        {"SchemeCode", typeof(string)},
                        {"Message", typeof(string)},
                        {"Exception", typeof(string)},
                        {"Properties", typeof(string)},
                        {"TenantId", typeof(string)},
                    }
            };
        }
    }
}
