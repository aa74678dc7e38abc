/*
 * Stores and reads the inbox, outbox and approval history of workflow processes in Oracle tables.
 * Inbox rows are written as a batch in one transaction. They are read back in adding-date order,
 * and then a bound runtime localizes their command names. The outbox has no table of its own: it
 * is aggregated from the approval history rows that carry a transition time. A history row is
 * either a planned stage or a completed transition, and FillApprovalHistoryAsync turns a matching
 * planned stage into a completed one in place. List values such as available commands and allowed
 * identities are stored as text through JoinList and read back through SplitList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Inbox, outbox and approval history. The available commands of an inbox record and the
    /// allowed identities of a history record are stored as comma lists. A history record with no
    /// transition time is a planned stage written by pre-execution; the transition that passes the
    /// stage completes it.
    /// </summary>
    public partial class OracleProvider : IApprovalProvider
    {
        /// <summary>
        /// Logical table names; every statement passes them through ObjectNameOf before putting
        /// them into SQL text.
        /// </summary>
        private const string InboxTable = "WorkflowInbox";
        private const string ApprovalHistoryTable = "WorkflowApprovalHistory";

        /// <summary>
        /// Readers take columns by position, so this order must match the indexes used in
        /// SelectInboxAsync (0 Id to 5 AvailableCommands) and the value list of the insert.
        /// </summary>
        private const string InboxColumns = "Id, ProcessId, TenantId, IdentityId, AddingDate, AvailableCommands";

        /// <summary>
        /// The order matches the eleven value placeholders of the insert in
        /// FillApprovalHistoryAsync and the positions 0 to 10 read in SelectApprovalHistoryAsync;
        /// changing it means changing both.
        /// </summary>
        private const string ApprovalHistoryColumns = "Id, ProcessId, TenantId, IdentityId, AllowedTo, TransitionTime, Sort, InitialState, DestinationState, TriggerName, Commentary";

        #region Inbox

        /// <summary>
        /// Writes all items or none: the inserts share one transaction that is committed only after
        /// the last insert succeeds.
        /// </summary>
        public async Task InsertInboxAsync(List<InboxItem> inboxItems)
        {
            // Null or empty input returns before any connection is opened.
            if (inboxItems == null || inboxItems.Count == 0)
            {
                return;
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            foreach (var item in inboxItems)
            {
                // An empty Id gets a fresh Guid and a default AddingDate gets RuntimeNow. Commands
                // are stored by name only: Approve and Reject become "Approve,Reject", and null
                // commands become an empty string.
                await using var command = CreateCommand(connection,
                    $"INSERT INTO {ObjectNameOf(InboxTable)} ({InboxColumns}) VALUES (:id, :processId, :tenantId, :identityId, :addingDate, :commands)",
                    Parameter("id", item.Id == Guid.Empty ? Guid.NewGuid() : item.Id),
                    Parameter("processId", item.ProcessId),
                    Parameter("tenantId", item.TenantId),
                    Parameter("identityId", item.IdentityId),
                    Parameter("addingDate", item.AddingDate == default ? RuntimeNow : item.AddingDate),
                    Parameter("commands", JoinList(item.AvailableCommands?.Select(c => c.Name))));
                // CreateCommand is called without a transaction, so the command is attached here
                // to run inside the batch's transaction.
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Reached only when every insert has succeeded; an exception skips the commit and
            // leaves the transaction uncommitted when it is disposed.
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every inbox row of the process in one statement, without an explicit
        /// transaction.
        /// </summary>
        public async Task DropWorkflowInboxAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(InboxTable)} WHERE ProcessId = :processId",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        public Task<int> GetInboxCountByProcessIdAsync(Guid processId)
        {
            return CountAsync(InboxTable, "ProcessId = :key", Parameter("key", processId));
        }

        public Task<int> GetInboxCountByIdentityIdAsync(string identityId)
        {
            return CountAsync(InboxTable, "IdentityId = :key", Parameter("key", identityId));
        }

        /// <summary>
        /// Paging and culture are optional; the culture, null included, is passed on to the
        /// runtime's localization as it is.
        /// </summary>
        public Task<List<InboxItem>> GetInboxByProcessIdAsync(Guid processId, Paging paging = null, CultureInfo culture = null)
        {
            return SelectInboxAsync("ProcessId = :key", Parameter("key", processId), paging, culture);
        }

        public Task<List<InboxItem>> GetInboxByIdentityIdAsync(string identityId, Paging paging = null, CultureInfo culture = null)
        {
            return SelectInboxAsync("IdentityId = :key", Parameter("key", identityId), paging, culture);
        }

        /// <summary>
        /// Shared reader for both inbox lookups: the caller supplies the WHERE condition and its
        /// single bound key.
        /// </summary>
        private async Task<List<InboxItem>> SelectInboxAsync(string condition, OracleParameter key, Paging paging, CultureInfo culture)
        {
            var parameters = new List<OracleParameter> { key };
            // Ordering by AddingDate and then Id gives a total order, so consecutive pages neither
            // overlap nor skip rows. PageClause receives the same parameter list, so its values
            // are bound to the same command.
            var sql = $"SELECT {InboxColumns} FROM {ObjectNameOf(InboxTable)} WHERE {condition} ORDER BY AddingDate, Id" + PageClause(paging, parameters);

            var items = new List<InboxItem>();
            await using (var connection = await OpenConnectionAsync().ConfigureAwait(false))
            await using (var command = CreateCommand(connection, sql, parameters.ToArray()))
            await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // LocalizedName starts as the stored name, so an item keeps a usable label
                    // when localization is skipped or fails.
                    items.Add(new InboxItem
                    {
                        Id = ReadGuid(reader, 0),
                        ProcessId = ReadGuid(reader, 1),
                        TenantId = reader.IsDBNull(2) ? null : reader.GetString(2),
                        IdentityId = reader.IsDBNull(3) ? null : reader.GetString(3),
                        AddingDate = reader.GetDateTime(4),
                        AvailableCommands = SplitList(reader.IsDBNull(5) ? null : reader.GetString(5))
                            .Select(name => new CommandName { Name = name, LocalizedName = name })
                            .ToList()
                    });
                }
            }

            // Localization runs after the connection and reader are disposed, because it calls
            // into the runtime once for each command.
            await LocalizeCommandsAsync(items, culture).ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Localizes the command names through the process schemes of the bound runtime; a name
        /// that cannot be localized (no runtime, the process is gone) stays as it is stored.
        /// </summary>
        private async Task LocalizeCommandsAsync(List<InboxItem> items, CultureInfo culture)
        {
            // Without a bound runtime, the stored names set while reading stay as they are.
            if (Runtime == null)
            {
                return;
            }

            // Each command is paired with the ProcessId of its item, because a name is localized
            // through the scheme of that process.
            foreach (var command in items.SelectMany(i => i.AvailableCommands.Select(c => (i.ProcessId, Command: c))))
            {
                try
                {
                    // One awaited call per command, made in sequence; a null result keeps the
                    // stored name.
                    command.Command.LocalizedName = await Runtime.GetLocalizedCommandNameAsync(command.ProcessId, command.Command.Name, culture).ConfigureAwait(false)
                                                    ?? command.Command.Name;
                }
                catch (Exception)
                {
                    // A failure is caught for each command separately, so one process that cannot
                    // be resolved does not stop the others from being localized.
                    command.Command.LocalizedName = command.Command.Name;
                }
            }
        }

        #endregion

        #region Outbox

        /// <summary>
        /// Counts processes, not rows. An identity with three completed rows on one process and one
        /// on another gives 2, which matches the grouping in GetOutboxByIdentityIdAsync.
        /// </summary>
        public async Task<int> GetOutboxCountByIdentityIdAsync(string identityId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            return (int)await ExecuteCountAsync(connection,
                $"SELECT COUNT(DISTINCT ProcessId) FROM {ObjectNameOf(ApprovalHistoryTable)} WHERE IdentityId = :identityId AND TransitionTime IS NOT NULL",
                Parameter("identityId", identityId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives one OutboxItem for each process in which the identity completed a transition, the
        /// newest last approval first. ProcessId breaks ties, so pages stay stable.
        /// </summary>
        public async Task<List<OutboxItem>> GetOutboxByIdentityIdAsync(string identityId, Paging paging = null)
        {
            var parameters = new List<OracleParameter> { Parameter("identityId", identityId) };
            var table = ObjectNameOf(ApprovalHistoryTable);
            // The correlated subquery takes the trigger of the identity's latest completed row in
            // the process, with Sort deciding between equal times. Rows at 10:00 Approve and 12:00
            // Reject give a first time of 10:00, a last of 12:00, a count of 2 and a last approval
            // of Reject.
            var sql = "SELECT h.ProcessId, MIN(h.TransitionTime), MAX(h.TransitionTime), COUNT(*), " +
                      $"(SELECT l.TriggerName FROM {table} l WHERE l.ProcessId = h.ProcessId AND l.IdentityId = :identityId " +
                      "AND l.TransitionTime IS NOT NULL ORDER BY l.TransitionTime DESC, l.Sort DESC FETCH FIRST 1 ROWS ONLY) " +
                      $"FROM {table} h WHERE h.IdentityId = :identityId AND h.TransitionTime IS NOT NULL " +
                      "GROUP BY h.ProcessId ORDER BY MAX(h.TransitionTime) DESC, h.ProcessId" + PageClause(paging, parameters);

            var items = new List<OutboxItem>();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, sql, parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Columns are read by their position in the select list: 0 process, 1 earliest
                // time, 2 latest time, 3 row count, 4 last trigger.
                items.Add(new OutboxItem
                {
                    ProcessId = ReadGuid(reader, 0),
                    FirstApprovalTime = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    LastApprovalTime = reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                    ApprovalCount = reader.GetInt32(3),
                    LastApproval = reader.IsDBNull(4) ? null : reader.GetString(4)
                });
            }

            return items;
        }

        #endregion

        #region Approval history

        /// <summary>
        /// A planned stage (no transition time) is inserted. A made transition completes the
        /// earliest open stage of the process with the same initial state, destination and trigger,
        /// keeping its Sort and allowed identities; without such a stage it is inserted.
        /// </summary>
        public async Task FillApprovalHistoryAsync(ApprovalHistoryItem approvalHistoryItem)
        {
            // Null input throws before a connection is opened.
            if (approvalHistoryItem == null)
            {
                throw new ArgumentNullException(nameof(approvalHistoryItem));
            }

            var table = ObjectNameOf(ApprovalHistoryTable);
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only a made transition can complete a planned stage; an item without a transition
            // time goes straight to the insert.
            if (approvalHistoryItem.TransitionTime.HasValue)
            {
                // The subquery picks the open stage with the lowest Sort. With stages Sort 1
                // (Draft to Review, Approve) and Sort 2 (Review to Done, Approve), a made Draft to
                // Review Approve transition updates the Sort 1 row. Only identity, time and
                // commentary are set on it.
                var completed = await ExecuteNonQueryAsync(connection,
                    $"UPDATE {table} SET IdentityId = :identityId, TransitionTime = :transitionTime, Commentary = :commentary " +
                    $"WHERE Id = (SELECT Id FROM {table} WHERE ProcessId = :processId AND TransitionTime IS NULL " +
                    $"AND {NullSafeEquals("InitialState", "initialState")} AND {NullSafeEquals("DestinationState", "destinationState")} " +
                    $"AND {NullSafeEquals("TriggerName", "triggerName")} ORDER BY Sort FETCH FIRST 1 ROWS ONLY)",
                    Parameter("identityId", approvalHistoryItem.IdentityId),
                    TimeParameter("transitionTime", approvalHistoryItem.TransitionTime),
                    Parameter("commentary", approvalHistoryItem.Commentary ?? string.Empty),
                    Parameter("processId", approvalHistoryItem.ProcessId),
                    Parameter("initialState", approvalHistoryItem.InitialState),
                    Parameter("destinationState", approvalHistoryItem.DestinationState),
                    Parameter("triggerName", approvalHistoryItem.TriggerName)).ConfigureAwait(false);

                // The count of updated rows tells the outcome: one row means a stage was
                // completed, so nothing is inserted.
                if (completed > 0)
                {
                    return;
                }
            }

            // Reached for a planned stage, or for a transition with no matching open stage. The
            // row then takes the item's own Sort and AllowedTo, and an empty Id gets a fresh Guid.
            // The update and this insert are separate statements, not one transaction.
            await ExecuteNonQueryAsync(connection,
                $"INSERT INTO {table} ({ApprovalHistoryColumns}) VALUES (:id, :processId, :tenantId, :identityId, :allowedTo, :transitionTime, :sort, :initialState, :destinationState, :triggerName, :commentary)",
                Parameter("id", approvalHistoryItem.Id == Guid.Empty ? Guid.NewGuid() : approvalHistoryItem.Id),
                Parameter("processId", approvalHistoryItem.ProcessId),
                Parameter("tenantId", approvalHistoryItem.TenantId),
                Parameter("identityId", approvalHistoryItem.IdentityId),
                Parameter("allowedTo", JoinList(approvalHistoryItem.AllowedTo)),
                TimeParameter("transitionTime", approvalHistoryItem.TransitionTime),
                Parameter("sort", approvalHistoryItem.Sort),
                Parameter("initialState", approvalHistoryItem.InitialState),
                Parameter("destinationState", approvalHistoryItem.DestinationState),
                Parameter("triggerName", approvalHistoryItem.TriggerName),
                Parameter("commentary", approvalHistoryItem.Commentary)).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes only the planned stages of the process; its completed transitions stay.
        /// </summary>
        public async Task DropEmptyApprovalHistoryAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(ApprovalHistoryTable)} WHERE ProcessId = :processId AND TransitionTime IS NULL",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every history row of the process, planned or completed.
        /// </summary>
        public async Task DropApprovalHistoryByProcessIdAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(ApprovalHistoryTable)} WHERE ProcessId = :processId",
                Parameter("processId", processId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Matches on IdentityId only, so a row that names the identity only in its AllowedTo list
        /// is not removed.
        /// </summary>
        public async Task DropApprovalHistoryByIdentityIdAsync(string identityId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(ApprovalHistoryTable)} WHERE IdentityId = :identityId",
                Parameter("identityId", identityId)).ConfigureAwait(false);
        }

        public Task<int> GetApprovalHistoryCountByProcessIdAsync(Guid processId)
        {
            return CountAsync(ApprovalHistoryTable, "ProcessId = :key", Parameter("key", processId));
        }

        public Task<int> GetApprovalHistoryCountByIdentityIdAsync(string identityId)
        {
            return CountAsync(ApprovalHistoryTable, "IdentityId = :key", Parameter("key", identityId));
        }

        /// <summary>
        /// Full history of one process in Sort order, with Id breaking ties. The ORDER BY travels
        /// inside the condition, so the paging clause lands after it.
        /// </summary>
        public Task<List<ApprovalHistoryItem>> GetApprovalHistoryByProcessIdAsync(Guid processId, Paging paging = null)
        {
            return SelectApprovalHistoryAsync("ProcessId = :key ORDER BY Sort, Id", Parameter("key", processId), paging);
        }

        /// <summary>
        /// Newest transitions first. Oracle places nulls first in a descending sort by default, so
        /// rows without a transition time come before completed ones.
        /// </summary>
        public Task<List<ApprovalHistoryItem>> GetApprovalHistoryByIdentityIdAsync(string identityId, Paging paging = null)
        {
            return SelectApprovalHistoryAsync("IdentityId = :key ORDER BY TransitionTime DESC, ProcessId, Sort", Parameter("key", identityId), paging);
        }

        /// <summary>
        /// conditionAndOrder is spliced into the SQL text as given, so it must be fixed text; the
        /// key is always bound as :key.
        /// </summary>
        private async Task<List<ApprovalHistoryItem>> SelectApprovalHistoryAsync(string conditionAndOrder, OracleParameter key, Paging paging)
        {
            var parameters = new List<OracleParameter> { key };
            // The paging clause is appended after the caller's ORDER BY, and its values go into
            // the same parameter list.
            var sql = $"SELECT {ApprovalHistoryColumns} FROM {ObjectNameOf(ApprovalHistoryTable)} WHERE {conditionAndOrder}" + PageClause(paging, parameters);

            var items = new List<ApprovalHistoryItem>();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, sql, parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Positions follow ApprovalHistoryColumns. A null TransitionTime marks a planned
                // stage, and AllowedTo is split back into a list.
                items.Add(new ApprovalHistoryItem
                {
                    Id = ReadGuid(reader, 0),
                    ProcessId = ReadGuid(reader, 1),
                    TenantId = reader.IsDBNull(2) ? null : reader.GetString(2),
                    IdentityId = reader.IsDBNull(3) ? null : reader.GetString(3),
                    AllowedTo = SplitList(reader.IsDBNull(4) ? null : reader.GetString(4)),
                    TransitionTime = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                    Sort = reader.GetInt64(6),
                    InitialState = reader.IsDBNull(7) ? null : reader.GetString(7),
                    DestinationState = reader.IsDBNull(8) ? null : reader.GetString(8),
                    TriggerName = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Commentary = reader.IsDBNull(10) ? null : reader.GetString(10)
                });
            }

            return items;
        }

        #endregion

        /// <summary>
        /// Shared count for the inbox and history tables; the count returned by the database is
        /// narrowed to int.
        /// </summary>
        private async Task<int> CountAsync(string table, string condition, OracleParameter key)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            return (int)await ExecuteCountAsync(connection, $"SELECT COUNT(*) FROM {ObjectNameOf(table)} WHERE {condition}", key).ConfigureAwait(false);
        }

        /// <summary>
        /// Null and empty entries are dropped, and null input gives an empty string: ["a", "", "b"]
        /// becomes "a,b".
        /// </summary>
        private static string JoinList(IEnumerable<string> values)
        {
            return values == null ? string.Empty : string.Join(",", values.Where(v => !string.IsNullOrEmpty(v)));
        }

        /// <summary>
        /// Inverse of JoinList: null or empty text gives an empty list and empty entries are
        /// dropped, so "a,,b" becomes ["a", "b"].
        /// </summary>
        private static List<string> SplitList(string value)
        {
            return string.IsNullOrEmpty(value)
                ? new List<string>()
                : value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
