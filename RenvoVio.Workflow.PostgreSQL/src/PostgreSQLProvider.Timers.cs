/*
 * Stores process timers in the WorkflowProcessTimer table and hands out run-time slots kept in the
 * runtime table. Each public method opens its own connection through OpenConnectionAsync and
 * disposes it before returning. A timer's Ignore flag marks it as taken: SetTimerIgnoreAsync sets
 * it only when it is still false, GetTopTimersToExecuteAsync reads only due rows where it is
 * false, and DeleteInactiveTimersByProcessIdAsync removes rows where it is true.
 * GetNextTimerDateAsync reads and updates runtime rows inside one transaction that holds row
 * locks. Every statement goes through CreateCommand, which sets GlobalCommandTimeout, and takes
 * values through Parameter, which sends times as timestamp without time zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.PostgreSQL
{
    /// <summary>
    /// Process timers and the timer slots of the multi-server runtimes.
    /// </summary>
    public partial class PostgreSQLProvider
    {
        /// <summary>
        /// Unquoted table name; ObjectNameOf adds the schema and the quotes before it goes into
        /// SQL.
        /// </summary>
        private const string TimerTable = "WorkflowProcessTimer";

        /// <summary>
        /// Inserts one timer with a new Id and Ignore false. A row with the same ProcessId and Name
        /// hits the conflict target. With notOverrideIfExists true, the stored row and its time
        /// stay and the new Id is dropped. Otherwise only the time and Ignore are replaced, and the
        /// stored Id, RootProcessId and TenantId are kept. PostgreSQL rejects the statement unless
        /// the table has a unique constraint or index on (ProcessId, Name).
        /// </summary>
        public async Task RegisterTimerAsync(Guid processId, Guid rootProcessId, string name, DateTime nextExecutionDateTime, string tenantId, bool notOverrideIfExists)
        {
            // An existing timer of the name is moved to the new time and becomes active again.
            var onConflict = notOverrideIfExists
                ? "DO NOTHING"
                : "DO UPDATE SET \"NextExecutionDateTime\" = EXCLUDED.\"NextExecutionDateTime\", \"Ignore\" = FALSE";

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"INSERT INTO {ObjectNameOf(TimerTable)} (\"Id\", \"ProcessId\", \"RootProcessId\", \"Name\", \"NextExecutionDateTime\", \"Ignore\", \"TenantId\") " +
                $"VALUES (@id, @processId, @rootProcessId, @name, @next, FALSE, @tenantId) ON CONFLICT (\"ProcessId\", \"Name\") {onConflict}",
                Parameter("id", Guid.NewGuid()),
                Parameter("processId", processId),
                Parameter("rootProcessId", rootProcessId),
                Parameter("name", name),
                Parameter("next", nextExecutionDateTime),
                Parameter("tenantId", tenantId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes every timer of the process whose name is not in timersIgnoreList. A null list is
        /// sent as an empty array. Name = ANY of an empty array is false, so the NOT matches every
        /// row and all timers of the process are deleted.
        /// </summary>
        public async Task ClearTimersAsync(Guid processId, List<string> timersIgnoreList)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Example: with the list ["a"] and timers a, b and c, only b and c are removed.
            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE \"ProcessId\" = @processId AND NOT (\"Name\" = ANY(@ignored))",
                Parameter("processId", processId),
                new NpgsqlParameter("ignored", NpgsqlDbType.Array | NpgsqlDbType.Text) { Value = (timersIgnoreList ?? new List<string>()).ToArray() })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Removes one timer by row Id whether or not it is taken. An unknown Id deletes nothing
        /// and raises no error.
        /// </summary>
        public async Task DeleteTimerAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE \"Id\" = @id",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Only timers of the process already marked taken are removed; active ones stay.
        /// </summary>
        public async Task DeleteInactiveTimersByProcessIdAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE \"ProcessId\" = @processId AND \"Ignore\" = TRUE",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the affected row count. It is 1 only when this call changed the flag, and 0 when
        /// the timer was already taken or no longer exists.
        /// </summary>
        public async Task<int> SetTimerIgnoreAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only an active timer is taken, so of two runtimes racing for it one gets 0.
            return await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(TimerTable)} SET \"Ignore\" = TRUE WHERE \"Id\" = @id AND \"Ignore\" = FALSE",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists every timer of the process, taken or not, earliest first and by name within the
        /// same time. An unknown process gives an empty list.
        /// </summary>
        public async Task<List<ProcessTimer>> GetTimersForProcessAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT \"Name\", \"NextExecutionDateTime\" FROM {ObjectNameOf(TimerTable)} WHERE \"ProcessId\" = @processId ORDER BY \"NextExecutionDateTime\", \"Name\"",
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
        /// Reads up to maxCount untaken timers whose time is at or before RuntimeNow, oldest first.
        /// Id breaks ties, so the order is the same on every call. The rows are only read and
        /// nothing here marks them, so callers running at the same time can receive the same
        /// timers.
        /// </summary>
        public async Task<List<Core.Model.WorkflowTimer>> GetTopTimersToExecuteAsync(int maxCount)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT \"Id\", \"Name\", \"ProcessId\", \"RootProcessId\", \"NextExecutionDateTime\" FROM {ObjectNameOf(TimerTable)} " +
                "WHERE \"Ignore\" = FALSE AND \"NextExecutionDateTime\" <= @now ORDER BY \"NextExecutionDateTime\", \"Id\" LIMIT @maxCount",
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
            // Any other category throws before a connection is opened.
            var column = timerCategory switch
            {
                TimerCategory.Timer => "NextTimerTime",
                TimerCategory.ServiceTimer => "NextServiceTimerTime",
                _ => throw new ArgumentOutOfRangeException(nameof(timerCategory), timerCategory, "Only the Timer and ServiceTimer categories have stored run times.")
            };

            // Throws InvalidOperationException before Init, also before any connection exists.
            var runtimeId = CurrentRuntimeId;
            var table = ObjectNameOf(RuntimeTable);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The transaction keeps the FOR UPDATE locks until commit or rollback. Without it the
            // select would autocommit and release them at once, and two runtimes could compute the
            // same slot.
            await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);

            var slots = new List<(string RuntimeId, DateTime? Time)>();
            // Reads the slot of every runtime that is not Dead, Terminated or Single, plus the
            // current runtime's own row whatever its status. The rows are locked in RuntimeId
            // order, so concurrent callers queue on them in the same order.
            await using (var command = CreateCommand(connection,
                             $"SELECT \"RuntimeId\", \"{column}\" FROM {table} WHERE \"Status\" NOT IN (@dead, @terminated, @single) OR \"RuntimeId\" = @runtimeId ORDER BY \"RuntimeId\" FOR UPDATE",
                             Parameter("dead", (short)Core.Model.RuntimeStatus.Dead),
                             Parameter("terminated", (short)Core.Model.RuntimeStatus.Terminated),
                             Parameter("single", (short)Core.Model.RuntimeStatus.Single),
                             Parameter("runtimeId", runtimeId)))
            {
                command.Transaction = transaction;
                await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // A runtime without a slot is kept with a null time, which the maximum below
                    // skips.
                    slots.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetDateTime(1)));
                }
            }

            // When the current runtime has no row, nothing is written: the rollback releases the
            // locks and null is returned.
            if (slots.All(s => s.RuntimeId != runtimeId))
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
                return null;
            }

            var now = RuntimeNow;
            // Example: slots 10:00:00.000 and 10:00:05.000 with an interval of 1000 ms give
            // 10:00:06.000. If no runtime has a slot, latest stays MinValue and next is now. A
            // stored MinValue counts as no slot.
            var latest = slots.Where(s => s.Time.HasValue).Select(s => s.Time.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            var next = latest == DateTime.MinValue ? now : latest.AddMilliseconds(timerInterval);
            // Example: with the slot computed as 10:00:06 and now 10:00:09, the runtimes have
            // fallen behind and the slot becomes 10:00:09.
            if (next < now)
            {
                next = now;
            }

            // The time returned is the one stored: timestamp keeps microseconds.
            next = new DateTime(next.Ticks - next.Ticks % 10, next.Kind);

            // Only the current runtime's row is updated, while the locks taken by the select are
            // still held.
            await using (var command = CreateCommand(connection,
                             $"UPDATE {table} SET \"{column}\" = @next WHERE \"RuntimeId\" = @runtimeId",
                             Parameter("next", next),
                             Parameter("runtimeId", runtimeId)))
            {
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The commit releases the locks, and the next caller's select then sees this slot as
            // the latest.
            await transaction.CommitAsync().ConfigureAwait(false);
            return next;
        }

        #region Command helpers

        /// <summary>
        /// The name of the table in the provider's schema, quoted.
        /// </summary>
        private string ObjectNameOf(string table) => $"\"{(string.IsNullOrEmpty(SchemaName) ? "public" : SchemaName)}\".\"{table}\"";

        /// <summary>
        /// The current time of the bound runtime, or local time before Init.
        /// </summary>
        private DateTime RuntimeNow => Runtime?.RuntimeDateTimeNow ?? DateTime.Now;

        /// <summary>
        /// The id of the bound runtime; throws before Init.
        /// </summary>
        private string CurrentRuntimeId => Runtime?.Id ?? throw new InvalidOperationException("The provider is not bound to a runtime. Call Init first.");

        /// <summary>
        /// Every command gets GlobalCommandTimeout in seconds. The command is not tied to a
        /// transaction; GetNextTimerDateAsync sets that itself. The caller disposes the command.
        /// </summary>
        private NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, params NpgsqlParameter[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection) { CommandTimeout = GlobalCommandTimeout };
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// Returns the row count the server reports for the statement and disposes the command.
        /// </summary>
        private async Task<int> ExecuteNonQueryAsync(NpgsqlConnection connection, string sql, params NpgsqlParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A query that returns no row gives null from ExecuteScalarAsync, which Convert.ToInt64
        /// turns into 0. A bigint result such as count(*) converts unchanged.
        /// </summary>
        private async Task<long> ExecuteCountAsync(NpgsqlConnection connection, string sql, params NpgsqlParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return Convert.ToInt64(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// A parameter of the value; null becomes DBNull, and times are stored as they read
        /// (timestamp without time zone), whatever their kind.
        /// </summary>
        private static NpgsqlParameter Parameter(string name, object value)
        {
            // Example: a Utc time of 12:00 is stored as 12:00 with no conversion. Strings are
            // typed as text explicitly; other values, such as the short statuses, take the type
            // Npgsql infers.
            return value switch
            {
                null => new NpgsqlParameter(name, DBNull.Value),
                DateTime time => new NpgsqlParameter(name, NpgsqlDbType.Timestamp) { Value = DateTime.SpecifyKind(time, DateTimeKind.Unspecified) },
                string text => new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = text },
                _ => new NpgsqlParameter(name, value)
            };
        }

        /// <summary>
        /// A nullable time parameter.
        /// </summary>
        private static NpgsqlParameter TimeParameter(string name, DateTime? value)
        {
            // Unlike Parameter, a null value keeps the Timestamp type instead of becoming an
            // untyped DBNull.
            return new NpgsqlParameter(name, NpgsqlDbType.Timestamp)
            {
                Value = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified) : DBNull.Value
            };
        }

        /// <summary>
        /// LIMIT/OFFSET of the page, or an empty text without paging.
        /// </summary>
        private static string PageClause(Core.Persistence.Paging paging, List<NpgsqlParameter> parameters)
        {
            // Without paging the caller's list is left untouched. Otherwise pageTake and pageSkip
            // are added to it, so the list must go into the same command as the returned clause,
            // and those names must not already be used in it.
            if (paging == null)
            {
                return string.Empty;
            }

            parameters.Add(Parameter("pageTake", paging.PageSize));
            parameters.Add(Parameter("pageSkip", paging.SkipCount()));
            return " LIMIT @pageTake OFFSET @pageSkip";
        }

        #endregion
    }
}
