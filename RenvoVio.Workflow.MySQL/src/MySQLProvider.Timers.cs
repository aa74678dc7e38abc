/*
 * Stores process timers in the workflowprocesstimer table and hands out timer run slots to the
 * multi-server runtimes, both in MySQL. Each public method opens its own connection through
 * OpenConnectionAsync, builds parameterized commands with CreateCommand and disposes them when
 * done; only GetNextTimerDateAsync wraps its statements in a transaction. Timers are written by an
 * upsert and marked as taken by flipping Ignore to TRUE through SetTimerIgnoreAsync.
 * GetTopTimersToExecuteAsync reads only the due rows that are still active. The private helpers at
 * the end build parameters, IN lists, paging clauses and session-scoped named locks for the whole
 * partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.MySQL
{
    /// <summary>
    /// Process timers and the timer slots of the multi-server runtimes.
    /// </summary>
    public partial class MySQLProvider
    {
        /// <summary>
        /// Bare table name; every statement here passes it through ObjectNameOf so it is
        /// backtick-quoted.
        /// </summary>
        private const string TimerTable = "workflowprocesstimer";

        /// <summary>
        /// When notOverrideIfExists is true, the duplicate branch assigns Id to itself. That no-op
        /// keeps the existing row's time and Ignore flag unchanged and avoids a duplicate-key
        /// error. A fresh Guid is made on every call but is stored only when a row is actually
        /// inserted, which always starts active (Ignore FALSE).
        /// </summary>
        public async Task RegisterTimerAsync(Guid processId, Guid rootProcessId, string name, DateTime nextExecutionDateTime, string tenantId, bool notOverrideIfExists)
        {
            // An existing timer of the name is moved to the new time and becomes active again.
            var onDuplicate = notOverrideIfExists
                ? "`Id` = `Id`"
                : "`NextExecutionDateTime` = VALUES(`NextExecutionDateTime`), `Ignore` = FALSE";

            // The connection is disposed when the method returns, whether the insert succeeds or
            // throws.
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"INSERT INTO {ObjectNameOf(TimerTable)} (`Id`, `ProcessId`, `RootProcessId`, `Name`, `NextExecutionDateTime`, `Ignore`, `TenantId`) " +
                $"VALUES (@id, @processId, @rootProcessId, @name, @next, FALSE, @tenantId) ON DUPLICATE KEY UPDATE {onDuplicate}",
                Parameter("id", Guid.NewGuid()),
                Parameter("processId", processId),
                Parameter("rootProcessId", rootProcessId),
                Parameter("name", name),
                Parameter("next", nextExecutionDateTime),
                Parameter("tenantId", tenantId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes every timer of the process, whatever its Ignore state, except those whose names
        /// are in timersIgnoreList.
        /// </summary>
        public async Task ClearTimersAsync(Guid processId, List<string> timersIgnoreList)
        {
            var parameters = new List<MySqlParameter> { Parameter("processId", processId) };
            var sql = $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE `ProcessId` = @processId";
            // A null list counts as empty, and Distinct drops repeats. For example, ["A","A","B"]
            // gives the parameters @ignored0 and @ignored1 only.
            var ignored = (timersIgnoreList ?? new List<string>()).Distinct().ToList();
            // The NOT IN clause is added only for a non-empty list, because MySQL rejects an empty
            // "IN ()". With no names, all of the process's timers are deleted.
            if (ignored.Count > 0)
            {
                sql += $" AND `Name` NOT IN ({InList("ignored", ignored, parameters)})";
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection, sql, parameters.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes one timer by Id whether it is active or already taken; an unknown Id deletes
        /// nothing and does not throw.
        /// </summary>
        public async Task DeleteTimerAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE `Id` = @id",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Only timers already marked Ignore = TRUE are removed; the process's active timers stay.
        /// </summary>
        public async Task DeleteInactiveTimersByProcessIdAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE `ProcessId` = @processId AND `Ignore` = TRUE",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the affected row count: 1 when this caller marked the timer, and 0 when it was
        /// already taken or no row has that Id.
        /// </summary>
        public async Task<int> SetTimerIgnoreAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only an active timer is taken, so of two runtimes racing for it one gets 0.
            return await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(TimerTable)} SET `Ignore` = TRUE WHERE `Id` = @id AND `Ignore` = FALSE",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every timer of the process, taken or not, ordered by time with Name as a
        /// tie-breaker so equal times come back in a fixed order.
        /// </summary>
        public async Task<List<ProcessTimer>> GetTimersForProcessAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT `Name`, `NextExecutionDateTime` FROM {ObjectNameOf(TimerTable)} WHERE `ProcessId` = @processId ORDER BY `NextExecutionDateTime`, `Name`",
                Parameter("processId", processId));

            var timers = new List<ProcessTimer>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                timers.Add(new ProcessTimer
                {
                    Name = reader.GetString(0),
                    NextExecutionDateTime = reader.GetDateTime(1)
                });
            }

            return timers;
        }

        /// <summary>
        /// Due timers are active rows whose time is at or before RuntimeNow, oldest first with Id
        /// breaking ties, at most maxCount of them. A negative maxCount is clamped to 0, so LIMIT 0
        /// returns an empty list. Reading does not mark the rows; Ignore is flipped only by
        /// SetTimerIgnoreAsync.
        /// </summary>
        public async Task<List<Core.Model.WorkflowTimer>> GetTopTimersToExecuteAsync(int maxCount)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT `Id`, `Name`, `ProcessId`, `RootProcessId`, `NextExecutionDateTime` FROM {ObjectNameOf(TimerTable)} " +
                "WHERE `Ignore` = FALSE AND `NextExecutionDateTime` <= @now ORDER BY `NextExecutionDateTime`, `Id` LIMIT @maxCount",
                Parameter("now", RuntimeNow),
                Parameter("maxCount", Math.Max(maxCount, 0)));

            var timers = new List<Core.Model.WorkflowTimer>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                timers.Add(new Core.Model.WorkflowTimer
                {
                    TimerId = reader.GetGuid(0),
                    Name = reader.GetString(1),
                    ProcessId = reader.GetGuid(2),
                    RootProcessId = reader.GetGuid(3),
                    NextExecutionDateTime = reader.GetDateTime(4)
                });
            }

            return timers;
        }

        /// <summary>
        /// The runtimes take turns: the slot reserved is one interval after the latest slot any live
        /// runtime holds, and never earlier than now. The runtime rows are locked while the slot is
        /// chosen, so two runtimes never reserve the same slot; the Lock column is left alone, as it
        /// guards status changes only.
        /// </summary>
        public async Task<DateTime?> GetNextTimerDateAsync(TimerCategory timerCategory, int timerInterval)
        {
            // The column name is spliced into the SQL text, so it comes only from this fixed
            // mapping. Any other category throws before a connection is opened.
            var column = timerCategory switch
            {
                TimerCategory.Timer => "NextTimerTime",
                TimerCategory.ServiceTimer => "NextServiceTimerTime",
                _ => throw new ArgumentOutOfRangeException(nameof(timerCategory), timerCategory, "Only the Timer and ServiceTimer categories have stored run times.")
            };

            // Read before connecting, so an unbound provider throws without opening a connection
            // or transaction.
            var runtimeId = CurrentRuntimeId;
            var table = ObjectNameOf(RuntimeTable);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The transaction holds the FOR UPDATE row locks until commit or rollback. If anything
            // throws before CommitAsync, disposing it rolls back and frees the locks.
            await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);

            var slots = new List<(string RuntimeId, DateTime? Time)>();
            // Rows of runtimes in the Dead, Terminated or Single status are excluded, but the
            // caller's own row is always included. Ordering by RuntimeId makes concurrent callers
            // lock the rows in one order.
            await using (var command = CreateCommand(connection,
                             $"SELECT `RuntimeId`, `{column}` FROM {table} WHERE `Status` NOT IN (@dead, @terminated, @single) OR `RuntimeId` = @runtimeId ORDER BY `RuntimeId` FOR UPDATE",
                             Parameter("dead", (short)Core.Model.RuntimeStatus.Dead),
                             Parameter("terminated", (short)Core.Model.RuntimeStatus.Terminated),
                             Parameter("single", (short)Core.Model.RuntimeStatus.Single),
                             Parameter("runtimeId", runtimeId)))
            {
                // MySqlConnector requires the command to name the connection's active transaction;
                // it refuses to run the command otherwise.
                command.Transaction = transaction;
                await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // A NULL slot means that runtime has never reserved one; it is kept as null
                    // and ignored when the latest time is found.
                    slots.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetDateTime(1)));
                }
            }

            // If the caller's runtime has no row, nothing is stored: the transaction is rolled
            // back and null tells the caller no slot was reserved.
            if (slots.All(s => s.RuntimeId != runtimeId))
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
                return null;
            }

            var now = RuntimeNow;
            // The caller's own previous slot is part of this maximum. If no row has a time, the
            // maximum falls back to DateTime.MinValue.
            var latest = slots.Where(s => s.Time.HasValue).Select(s => s.Time.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            // Example: slots 10:00:00.000, 10:00:02.500 and NULL with timerInterval 1000 give
            // 10:00:03.500. With no stored times, next is now.
            var next = latest == DateTime.MinValue ? now : latest.AddMilliseconds(timerInterval);
            // Example: if now is 10:00:05, the 10:00:03.500 above is raised to 10:00:05, so a slot
            // is never in the past.
            if (next < now)
            {
                next = now;
            }

            // The time returned is the one stored: datetime(6) keeps microseconds.
            next = new DateTime(next.Ticks - next.Ticks % 10, next.Kind);

            // Writes the slot into the caller's own row, which is still locked by the SELECT
            // above.
            await using (var command = CreateCommand(connection,
                             $"UPDATE {table} SET `{column}` = @next WHERE `RuntimeId` = @runtimeId",
                             Parameter("next", next),
                             Parameter("runtimeId", runtimeId)))
            {
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Committing stores the slot and releases the row locks; the returned value matches
            // the stored one.
            await transaction.CommitAsync().ConfigureAwait(false);
            return next;
        }

        #region Command helpers

        /// <summary>
        /// The name of the table in the connection's database, quoted.
        /// </summary>
        private static string ObjectNameOf(string table) => $"`{table}`";

        /// <summary>
        /// The current time of the bound runtime, or local time before Init.
        /// </summary>
        private DateTime RuntimeNow => Runtime?.RuntimeDateTimeNow ?? DateTime.Now;

        /// <summary>
        /// The id of the bound runtime; throws before Init.
        /// </summary>
        private string CurrentRuntimeId => Runtime?.Id ?? throw new InvalidOperationException("The provider is not bound to a runtime. Call Init first.");

        /// <summary>
        /// Every command gets GlobalCommandTimeout, and the parameters are added in the order
        /// given. The caller disposes the command.
        /// </summary>
        private MySqlCommand CreateCommand(MySqlConnection connection, string sql, params MySqlParameter[] parameters)
        {
            var command = new MySqlCommand(sql, connection) { CommandTimeout = GlobalCommandTimeout };
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// Returns the server's affected-row count, which SetTimerIgnoreAsync passes on to its
        /// callers.
        /// </summary>
        private async Task<int> ExecuteNonQueryAsync(MySqlConnection connection, string sql, params MySqlParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Convert.ToInt64 accepts whatever numeric type the scalar comes back as; a null result,
        /// when no row is returned, becomes 0.
        /// </summary>
        private async Task<long> ExecuteCountAsync(MySqlConnection connection, string sql, params MySqlParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return Convert.ToInt64(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// A parameter of the value; null becomes DBNull. Guids go as BINARY(16) by the
        /// connection's GuidFormat, times as they read, whatever their kind.
        /// </summary>
        private static MySqlParameter Parameter(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// A nullable time parameter.
        /// </summary>
        private static MySqlParameter TimeParameter(string name, DateTime? value)
        {
            // The type is fixed to DateTime up front, so the parameter keeps its type even when
            // its value is DBNull.
            return new MySqlParameter(name, MySqlDbType.DateTime) { Value = value.HasValue ? value.Value : DBNull.Value };
        }

        /// <summary>
        /// Takes the named lock of the key for the connection's session (GET_LOCK; the key is
        /// hashed to fit the 64 characters of a lock name), waiting up to the command timeout.
        /// Callers of one key wait for each other until ReleaseNamedLockAsync.
        /// </summary>
        private async Task TakeNamedLockAsync(MySqlConnection connection, string key)
        {
            // GET_LOCK returns 1 once the lock is taken and 0 when the wait runs out; its timeout
            // is in seconds, like GlobalCommandTimeout. MD5 turns any key into 32 hex characters.
            await using var command = CreateCommand(connection, "SELECT GET_LOCK(MD5(@lockKey), @lockTimeout)",
                Parameter("lockKey", key),
                Parameter("lockTimeout", GlobalCommandTimeout));
            // Only a result of exactly 1 counts as the lock being taken; anything else becomes a
            // TimeoutException.
            if (Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false) ?? 0) != 1)
            {
                throw new TimeoutException($"The lock of '{key}' was not taken within {GlobalCommandTimeout} s.");
            }
        }

        /// <summary>
        /// Named locks belong to the session, so this must run on the same connection that took the
        /// lock. The result of RELEASE_LOCK is not checked.
        /// </summary>
        private async Task ReleaseNamedLockAsync(MySqlConnection connection, string key)
        {
            await using var command = CreateCommand(connection, "SELECT RELEASE_LOCK(MD5(@lockKey))", Parameter("lockKey", key));
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The placeholders of a list for IN (...), one parameter per value added to the parameters.
        /// </summary>
        private static string InList<T>(string prefix, IEnumerable<T> values, List<MySqlParameter> parameters)
        {
            // Numbering restarts at 0 on each call, so two lists in one command need different
            // prefixes. An empty sequence returns an empty string and adds no parameters.
            var names = new List<string>();
            foreach (var value in values)
            {
                // Example: prefix "ignored" with values A and B adds @ignored0 and @ignored1 and
                // returns "@ignored0, @ignored1".
                var name = $"{prefix}{names.Count}";
                parameters.Add(Parameter(name, value));
                names.Add("@" + name);
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// LIMIT/OFFSET of the page, or an empty text without paging.
        /// </summary>
        private static string PageClause(Core.Persistence.Paging paging, List<MySqlParameter> parameters)
        {
            // With no paging, no clause or parameter is added, so the query returns all rows.
            if (paging == null)
            {
                return string.Empty;
            }

            // The parameter names are fixed, so one command can hold only one page clause.
            // Example: a PageSize of 20 with a SkipCount of 40 gives LIMIT 20 OFFSET 40.
            parameters.Add(Parameter("pageTake", paging.PageSize));
            parameters.Add(Parameter("pageSkip", paging.SkipCount()));
            return " LIMIT @pageTake OFFSET @pageSkip";
        }

        #endregion
    }
}
