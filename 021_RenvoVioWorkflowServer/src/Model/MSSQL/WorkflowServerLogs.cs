/*
 * Maps the WorkflowServerLogs table and serves a filtered, sorted, paged view of it together with
 * a matching row count. GetLogsAsync and GetCountLogsAsync both run BuildFilter on the same
 * TableFilter, so a page and the total apply the same conditions. BuildFilter returns a WHERE
 * fragment and its SqlParameters. The page query appends the sort and OFFSET/FETCH, while the
 * count runs its own command on the caller's connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using RenvoVio.Logging;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerLogs : DbObject<WorkflowServerLogsEntity>
    {
        /// <summary>
        /// Id is the key. Level is a TinyInt and RuntimeId an NVarChar of size 450; the other text
        /// columns use Size -1 (MAX).
        /// </summary>
        public WorkflowServerLogs(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerLogs", commandTimeout)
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
                            Name = "Timestamp",
                            Type = SqlDbType.DateTime
                        },
                        new ColumnInfo
                        {
                            Name = "Exception",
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
                            Name = "MessageTemplate",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "PropertiesJson",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "Level",
                            Type = SqlDbType.TinyInt
                        },
                        new ColumnInfo
                        {
                            Name = "RuntimeId",
                            Type = SqlDbType.NVarChar,
                            Size = 450
                        }
                    });
        }
        /// <summary>
        /// request.Filter and request.Sort must be non-null. The direction and the column become
        /// fixed SQL literals through the conditional and the switch, so no caller text reaches
        /// ORDER BY. An unmapped SortColumns value throws ArgumentOutOfRangeException before any
        /// SQL runs.
        /// </summary>
        public async Task<WorkflowServerLogsEntity[]> GetLogsAsync(SqlConnection connection, TableRequest request)
        {
            var (sqlFilter, parameters) = BuildFilter(request.Filter);

            var order = request.Sort.Direction == SortDirections.Asc ? "ASC" : "DESC";
            var orderBy = request.Sort.Column switch
            {
                SortColumns.Timestamp => "[Timestamp]",
                SortColumns.Type => "[Level]",
                _ => throw new ArgumentOutOfRangeException()
            };


            // Pages are numbered from 1: PageIndex 3 with PageSize 50 skips 50 * 2 = 100 rows and
            // returns rows 101 to 150 of the sorted result.
            var selectQuery = $"SELECT * from {ObjectName} {sqlFilter} ORDER BY {orderBy} {order} " +
                              $"OFFSET @PageSize * (@PageIndex - 1) ROWS " +
                              $"FETCH NEXT @PageSize ROWS ONLY";

            parameters.Add(new SqlParameter("PageIndex", SqlDbType.Int) { Value = request.PageIndex });
            parameters.Add(new SqlParameter("PageSize", SqlDbType.Int) { Value = request.PageSize });

            return await SelectAsync(connection, selectQuery, parameters.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Prunes by Timestamp, strictly before date.
        /// </summary>
        public Task<int> DeleteOldEntriesAsync(SqlConnection connection, DateTime date, SqlTransaction transaction = null)
        {
            var parameter = new SqlParameter("date", SqlDbType.DateTime)
            {
                Value = date
            };

            return ExecuteCommandNonQueryAsync(connection, $"DELETE FROM {ObjectName} WHERE [Timestamp] < @date", transaction, parameter);
        }

        /// <summary>
        /// Counts the rows under the same filter as GetLogsAsync, with no sort or paging, which
        /// gives the total behind the pages. It opens the connection if it is closed and leaves it
        /// open. COUNT(*) comes back as a boxed int, which the cast unwraps.
        /// </summary>
        public async Task<int> GetCountLogsAsync(SqlConnection connection, TableRequest request)
        {
            // Each call builds new SqlParameter objects. This matters because a SqlParameter can
            // belong to only one parameter collection at a time.
            var (sqlFilter, parameters) = BuildFilter(request.Filter);
            var commandText = $"SELECT COUNT(*) FROM {ObjectName} {sqlFilter}";

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = commandText;
                if (parameters.Count > 0)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }

                return (int)await command.ExecuteScalarAsync().ConfigureAwait(false);
            }
        }
        
        private static (string sql, List<SqlParameter>) BuildFilter(TableFilter filter)
        {
            var parameters = new List<SqlParameter>();
            var sqlFilterBuilder = new StringBuilder();

            bool isFirst = true;

            // Returns WHERE on its first call and AND afterwards, so whichever condition comes
            // first opens the clause.
            string GetKeyword()
            {
                if (isFirst)
                {
                    isFirst = false;
                    return "WHERE";
                }

                return "AND";
            }
            if (!string.IsNullOrWhiteSpace(filter.RuntimeId))
            {
                sqlFilterBuilder.Append($" {GetKeyword()} RuntimeId = @RuntimeId");
                parameters.Add(new SqlParameter("RuntimeId", SqlDbType.NVarChar) { Value = filter.RuntimeId });
            }

            if (!string.IsNullOrWhiteSpace(filter.MessageText))
            {
                // This is a substring match. The text is a parameter, but % and _ inside it still
                // act as LIKE wildcards.
                sqlFilterBuilder.Append($" {GetKeyword()} Message LIKE '%' + @Message + '%'");
                parameters.Add(new SqlParameter("Message", SqlDbType.NVarChar) { Value = filter.MessageText });
            }

            if (!string.IsNullOrWhiteSpace(filter.ExceptionText))
            {
                sqlFilterBuilder.Append($" {GetKeyword()} Exception LIKE '%' + @Exception + '%'");
                parameters.Add(new SqlParameter("Exception", SqlDbType.NVarChar) { Value = filter.ExceptionText });
            }

            if (filter.From.HasValue)
            {
                // From and To are both inclusive bounds on Timestamp.
                sqlFilterBuilder.Append($" {GetKeyword()} Timestamp >= @DateFrom");
                parameters.Add(new SqlParameter("DateFrom", SqlDbType.DateTime) { Value = filter.From.Value });
            }

            if (filter.To.HasValue)
            {
                sqlFilterBuilder.Append($" {GetKeyword()} Timestamp <= @DateTo");
                parameters.Add(new SqlParameter("DateTo", SqlDbType.DateTime) { Value = filter.To.Value });
            }

            // Only Levels keys whose value is true are kept; each is cast to int and written into
            // the text as an IN list, so two checked levels give "Level IN (x,y)" with their
            // numeric values. When no level is checked, no condition is added and every level
            // matches.
            if (filter.Levels.Any(f => f.Value))
            {
                sqlFilterBuilder.Append($" {GetKeyword()} Level IN ({string.Join(",", filter.Levels.Where(kvp =>kvp.Value).Select(kvp=>(int)kvp.Key))})");
            }

            return (sqlFilterBuilder.ToString(), parameters);
        }
        
        /// <summary>
        /// Builds an empty DataTable with the eight log columns. Level is typed as the LogLevels
        /// enum rather than a byte, and the order differs from DBColumns.
        /// </summary>
        public static DataTable ToDataTable()
        {
            return new DataTable
            {
                Columns =
                    {
                        {"Id", typeof(Guid)},
                        {"Message", typeof(string)},
                        {"MessageTemplate", typeof(string)},
                        {"Timestamp", typeof(DateTime)},
                        {"Exception", typeof(string)},
                        {"PropertiesJson", typeof(string)},
                        {"Level", typeof(LogLevels)},
                        {"RuntimeId", typeof(string)},
                    }
            };
        }
    }
}
