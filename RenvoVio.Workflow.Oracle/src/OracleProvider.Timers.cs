using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Process timers and the timer slots of the multi-server runtimes.
    /// </summary>
    public partial class OracleProvider
    {
        private const string TimerTable = "WorkflowProcessTimer";

        public async Task RegisterTimerAsync(Guid processId, Guid rootProcessId, string name, DateTime nextExecutionDateTime, string tenantId, bool notOverrideIfExists)
        {
            // An existing timer of the name is moved to the new time and becomes active again.
            var whenMatched = notOverrideIfExists
                ? string.Empty
                : "WHEN MATCHED THEN UPDATE SET NextExecutionDateTime = :next, Ignore = '0' ";

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Two registrations racing on one new timer meet at the unique index (ProcessId, Name).
            await ExecuteNonQueryAsync(connection,
                $"MERGE INTO {ObjectNameOf(TimerTable)} t USING (SELECT :processId AS ProcessId, :name AS Name FROM DUAL) s " +
                "ON (t.ProcessId = s.ProcessId AND t.Name = s.Name) " + whenMatched +
                "WHEN NOT MATCHED THEN INSERT (Id, ProcessId, RootProcessId, Name, NextExecutionDateTime, Ignore, TenantId) " +
                "VALUES (:id, :processId, :rootProcessId, :name, :next, '0', :tenantId)",
                Parameter("id", Guid.NewGuid()),
                Parameter("processId", processId),
                Parameter("rootProcessId", rootProcessId),
                Parameter("name", name),
                Parameter("next", nextExecutionDateTime),
                Parameter("tenantId", tenantId)).ConfigureAwait(false);
        }

        public async Task ClearTimersAsync(Guid processId, List<string> timersIgnoreList)
        {
            var parameters = new List<OracleParameter> { Parameter("processId", processId) };
            var sql = $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE ProcessId = :processId";
            if (timersIgnoreList is { Count: > 0 })
            {
                sql += $" AND Name NOT IN ({InList("ignored", timersIgnoreList, parameters)})";
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection, sql, parameters.ToArray()).ConfigureAwait(false);
        }

        public async Task DeleteTimerAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE Id = :id",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        public async Task DeleteInactiveTimersByProcessIdAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(TimerTable)} WHERE ProcessId = :processId AND Ignore = '1'",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        public async Task<int> SetTimerIgnoreAsync(Guid timerId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only an active timer is taken, so of two runtimes racing for it one gets 0.
            return await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(TimerTable)} SET Ignore = '1' WHERE Id = :id AND Ignore = '0'",
                Parameter("id", timerId)).ConfigureAwait(false);
        }

        public async Task<List<ProcessTimer>> GetTimersForProcessAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT Name, NextExecutionDateTime FROM {ObjectNameOf(TimerTable)} WHERE ProcessId = :processId ORDER BY NextExecutionDateTime, Name",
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

        public async Task<List<Core.Model.WorkflowTimer>> GetTopTimersToExecuteAsync(int maxCount)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT Id, Name, ProcessId, RootProcessId, NextExecutionDateTime FROM {ObjectNameOf(TimerTable)} " +
                "WHERE Ignore = '0' AND NextExecutionDateTime <= :now ORDER BY NextExecutionDateTime, Id FETCH FIRST :maxCount ROWS ONLY",
                Parameter("now", RuntimeNow),
                Parameter("maxCount", Math.Max(maxCount, 0)));

            var timers = new List<Core.Model.WorkflowTimer>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                timers.Add(new Core.Model.WorkflowTimer
                {
                    TimerId = ReadGuid(reader, 0),
                    Name = reader.GetString(1),
                    ProcessId = ReadGuid(reader, 2),
                    RootProcessId = ReadGuid(reader, 3),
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
            var column = timerCategory switch
            {
                TimerCategory.Timer => "NextTimerTime",
                TimerCategory.ServiceTimer => "NextServiceTimerTime",
                _ => throw new ArgumentOutOfRangeException(nameof(timerCategory), timerCategory, "Only the Timer and ServiceTimer categories have stored run times.")
            };

            var runtimeId = CurrentRuntimeId;
            var table = ObjectNameOf(RuntimeTable);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            var slots = new List<(string RuntimeId, DateTime? Time)>();
            await using (var command = CreateCommand(connection,
                             $"SELECT RuntimeId, {column} FROM {table} WHERE Status NOT IN (:dead, :terminated, :single) OR RuntimeId = :runtimeId ORDER BY RuntimeId FOR UPDATE",
                             Parameter("dead", (byte)Core.Model.RuntimeStatus.Dead),
                             Parameter("terminated", (byte)Core.Model.RuntimeStatus.Terminated),
                             Parameter("single", (byte)Core.Model.RuntimeStatus.Single),
                             Parameter("runtimeId", runtimeId)))
            {
                command.Transaction = transaction;
                await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    slots.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetDateTime(1)));
                }
            }

            if (slots.All(s => s.RuntimeId != runtimeId))
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
                return null;
            }

            var now = RuntimeNow;
            var latest = slots.Where(s => s.Time.HasValue).Select(s => s.Time.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            var next = latest == DateTime.MinValue ? now : latest.AddMilliseconds(timerInterval);
            if (next < now)
            {
                next = now;
            }

            // The time returned is the one stored: TIMESTAMP keeps the fraction of a second.
            await using (var command = CreateCommand(connection,
                             $"UPDATE {table} SET {column} = :next WHERE RuntimeId = :runtimeId",
                             Parameter("next", next),
                             Parameter("runtimeId", runtimeId)))
            {
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
            return next;
        }

        #region Command helpers

        /// <summary>
        /// The most parameters one IN list is given; Oracle takes at most 1000 expressions in a list.
        /// </summary>
        private const int MaxInListSize = 1000;

        /// <summary>
        /// The name of the table in the provider's schema, quoted upper-case as DbObject.ObjectName is.
        /// </summary>
        private string ObjectNameOf(string table) => string.IsNullOrEmpty(SchemaName)
            ? $"\"{table.ToUpperInvariant()}\""
            : $"\"{SchemaName.ToUpperInvariant()}\".\"{table.ToUpperInvariant()}\"";

        /// <summary>
        /// The current time of the bound runtime, or local time before Init.
        /// </summary>
        private DateTime RuntimeNow => Runtime?.RuntimeDateTimeNow ?? DateTime.Now;

        /// <summary>
        /// The id of the bound runtime; throws before Init.
        /// </summary>
        private string CurrentRuntimeId => Runtime?.Id ?? throw new InvalidOperationException("The provider is not bound to a runtime. Call Init first.");

        private OracleCommand CreateCommand(OracleConnection connection, string sql, params OracleParameter[] parameters)
        {
            var command = new OracleCommand(sql, connection) { CommandTimeout = GlobalCommandTimeout, BindByName = true };
            command.Parameters.AddRange(parameters);
            return command;
        }

        private async Task<int> ExecuteNonQueryAsync(OracleConnection connection, string sql, params OracleParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private async Task<long> ExecuteCountAsync(OracleConnection connection, string sql, params OracleParameter[] parameters)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            return Convert.ToInt64(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Takes an exclusive user lock (DBMS_LOCK, which needs EXECUTE on it) released at the end
        /// of the transaction, so the callers of one key wait for each other until then. The lock
        /// id is a hash of the key, which at worst makes two keys wait for each other.
        /// </summary>
        private async Task AcquireTransactionLockAsync(OracleConnection connection, OracleTransaction transaction, string key)
        {
            await using var command = CreateCommand(connection,
                "BEGIN :result := DBMS_LOCK.REQUEST(:lockId, DBMS_LOCK.X_MODE, DBMS_LOCK.MAXWAIT, TRUE); END;",
                new OracleParameter("result", OracleDbType.Int32, ParameterDirection.Output),
                new OracleParameter("lockId", OracleDbType.Int32) { Value = LockIdOf(key) });
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);

            // 0 is granted, 4 already held by this session; anything else (deadlock, error) is a failure.
            var result = Convert.ToInt32(command.Parameters["result"].Value.ToString());
            if (result != 0 && result != 4)
                throw new InvalidOperationException($"DBMS_LOCK.REQUEST returned {result} for the lock of '{key}'.");
        }

        /// <summary>
        /// A lock id of the key in the range DBMS_LOCK leaves to applications (0 to 1073741823),
        /// the same in every process.
        /// </summary>
        internal static int LockIdOf(string key)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return BitConverter.ToInt32(hash, 0) & 0x3FFFFFFF;
        }

        /// <summary>
        /// A parameter of the value; null becomes DBNull, times are TIMESTAMP (which keeps the
        /// fraction DATE drops), Guids RAW(16) and flags CHAR(1) as the columns store them.
        /// </summary>
        internal static OracleParameter Parameter(string name, object value)
        {
            return value switch
            {
                null => new OracleParameter(name, DBNull.Value),
                DateTime time => new OracleParameter(name, OracleDbType.TimeStamp) { Value = time },
                string text => Parameter(name, text),
                Guid guid => Parameter(name, (Guid?)guid),
                bool flag => new OracleParameter(name, OracleDbType.Char, 1) { Value = flag ? "1" : "0" },
                _ => new OracleParameter(name, value)
            };
        }

        /// <summary>
        /// NVARCHAR2 up to its 2000 characters, NCLOB beyond.
        /// </summary>
        internal static OracleParameter Parameter(string name, string value)
        {
            return value != null && value.Length > 2000
                ? new OracleParameter(name, OracleDbType.NClob) { Value = value }
                : new OracleParameter(name, OracleDbType.NVarchar2, 2000) { Value = (object)value ?? DBNull.Value };
        }

        /// <summary>
        /// A Guid as the RAW(16) of its ToByteArray bytes.
        /// </summary>
        internal static OracleParameter Parameter(string name, Guid? value)
        {
            return new OracleParameter(name, OracleDbType.Raw, 16) { Value = value.HasValue ? value.Value.ToByteArray() : DBNull.Value };
        }

        /// <summary>
        /// The Guid of a RAW(16) column.
        /// </summary>
        internal static Guid ReadGuid(IDataRecord reader, int ordinal)
        {
            return new Guid((byte[])reader.GetValue(ordinal));
        }

        /// <summary>
        /// The Guid of a nullable RAW(16) column; null for NULL.
        /// </summary>
        internal static Guid? ReadNullableGuid(IDataRecord reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : ReadGuid(reader, ordinal);
        }

        /// <summary>
        /// The flag of a CHAR(1) '1'/'0' column (or a numeric one).
        /// </summary>
        internal static bool ReadBoolean(IDataRecord reader, int ordinal)
        {
            return Convert.ToString(reader.GetValue(ordinal)) == "1";
        }

        internal static OracleParameter Parameter(string name, DateTime? value)
        {
            return TimeParameter(name, value);
        }

        /// <summary>
        /// A nullable time parameter.
        /// </summary>
        internal static OracleParameter TimeParameter(string name, DateTime? value)
        {
            return new OracleParameter(name, OracleDbType.TimeStamp) { Value = value.HasValue ? value.Value : DBNull.Value };
        }

        /// <summary>
        /// A condition that holds when the column equals the parameter, or both are NULL (Oracle
        /// has no IS NOT DISTINCT FROM; an empty string is NULL there too).
        /// </summary>
        internal static string NullSafeEquals(string column, string parameterName)
        {
            return $"({column} = :{parameterName} OR ({column} IS NULL AND :{parameterName} IS NULL))";
        }

        /// <summary>
        /// The placeholders of an IN list, one parameter per value (:prefix0, :prefix1, ...), added to parameters.
        /// </summary>
        internal static string InList<T>(string prefix, IEnumerable<T> values, List<OracleParameter> parameters)
        {
            var names = new List<string>();
            foreach (var value in values)
            {
                var name = prefix + names.Count;
                parameters.Add(value is Guid guid ? Parameter(name, guid) : Parameter(name, (object)value));
                names.Add(":" + name);
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// OFFSET/FETCH of the page, or an empty text without paging; the query must end with its
        /// ORDER BY. FETCH takes no count below one, so an empty page skips every row instead.
        /// </summary>
        internal static string PageClause(Core.Persistence.Paging paging, List<OracleParameter> parameters)
        {
            if (paging == null)
            {
                return string.Empty;
            }

            var empty = paging.PageSize <= 0;
            parameters.Add(new OracleParameter("pageSkip", OracleDbType.Int64) { Value = empty ? long.MaxValue : (long)paging.SkipCount() });
            parameters.Add(new OracleParameter("pageTake", OracleDbType.Int32) { Value = empty ? 1 : paging.PageSize });
            return " OFFSET :pageSkip ROWS FETCH NEXT :pageTake ROWS ONLY";
        }

        #endregion
    }
}
