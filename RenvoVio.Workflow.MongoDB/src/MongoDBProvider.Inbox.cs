/*
 * Keeps inbox records (which identities can act on a process and with which commands), derives the
 * outbox from completed approval history, and maintains that history. Inbox reads return pages
 * ordered by adding date and id, then replace command names with localized ones through the bound
 * runtime when there is one. The outbox is computed on the server by an aggregation that groups
 * completed history records by process. FillApprovalHistoryAsync either completes a matching
 * planned stage or inserts a record, and DropEmptyApprovalHistoryAsync removes planned stages that
 * were never passed. JoinList and SplitList convert between lists and the stored comma text for
 * both the inbox and the history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Inbox, outbox and approval history. The available commands of an inbox record and the
    /// allowed identities of a history record are stored as comma lists. A history record with no
    /// transition time is a planned stage written by pre-execution; the transition that passes the
    /// stage completes it.
    /// </summary>
    public partial class MongoDBProvider : IApprovalProvider
    {
        private static FilterDefinitionBuilder<InboxEntity> InboxFilter => Builders<InboxEntity>.Filter;

        private static FilterDefinitionBuilder<WorkflowApprovalHistoryEntity> ApprovalFilter => Builders<WorkflowApprovalHistoryEntity>.Filter;

        #region Inbox

        public async Task InsertInboxAsync(List<InboxItem> inboxItems)
        {
            // A null or empty batch returns without touching the database.
            if (inboxItems == null || inboxItems.Count == 0)
            {
                return;
            }

            // An empty Id gets a new Guid and a default AddingDate becomes RuntimeNow; only
            // command names are stored, so localized names are dropped and null commands become an
            // empty string.
            await Inbox.InsertManyAsync(inboxItems.Select(item => new InboxEntity
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                ProcessId = item.ProcessId,
                TenantId = item.TenantId,
                IdentityId = item.IdentityId,
                AddingDate = item.AddingDate == default ? RuntimeNow : item.AddingDate,
                AvailableCommands = JoinList(item.AvailableCommands?.Select(c => c.Name))
            })).ConfigureAwait(false);
        }

        public async Task DropWorkflowInboxAsync(Guid processId)
        {
            await Inbox.DeleteManyAsync(InboxFilter.Eq(i => i.ProcessId, processId)).ConfigureAwait(false);
        }

        public async Task<int> GetInboxCountByProcessIdAsync(Guid processId)
        {
            // The long count from the server is cast to int.
            return (int) await Inbox.CountDocumentsAsync(InboxFilter.Eq(i => i.ProcessId, processId)).ConfigureAwait(false);
        }

        public async Task<int> GetInboxCountByIdentityIdAsync(string identityId)
        {
            return (int) await Inbox.CountDocumentsAsync(InboxFilter.Eq(i => i.IdentityId, identityId)).ConfigureAwait(false);
        }

        public Task<List<InboxItem>> GetInboxByProcessIdAsync(Guid processId, Paging paging = null, CultureInfo culture = null)
        {
            return SelectInboxAsync(InboxFilter.Eq(i => i.ProcessId, processId), paging, culture);
        }

        public Task<List<InboxItem>> GetInboxByIdentityIdAsync(string identityId, Paging paging = null, CultureInfo culture = null)
        {
            return SelectInboxAsync(InboxFilter.Eq(i => i.IdentityId, identityId), paging, culture);
        }

        private async Task<List<InboxItem>> SelectInboxAsync(FilterDefinition<InboxEntity> filter, Paging paging, CultureInfo culture)
        {
            if (IsEmptyPage(paging))
            {
                return new List<InboxItem>();
            }

            // Id follows AddingDate so records with equal dates keep a fixed order and pages do
            // not overlap or skip records.
            var stored = await Page(Inbox.Find(filter).Sort(Builders<InboxEntity>.Sort.Ascending(i => i.AddingDate).Ascending(i => i.Id)), paging)
                .ToListAsync().ConfigureAwait(false);

            // LocalizedName starts as the stored name so an item is complete even if localization
            // below changes nothing.
            var items = stored.Select(i => new InboxItem
            {
                Id = i.Id,
                ProcessId = i.ProcessId,
                TenantId = i.TenantId,
                IdentityId = i.IdentityId,
                AddingDate = FromStore(i.AddingDate),
                AvailableCommands = SplitList(i.AvailableCommands)
                    .Select(name => new CommandName { Name = name, LocalizedName = name })
                    .ToList()
            }).ToList();

            await LocalizeCommandsAsync(items, culture).ConfigureAwait(false);
            return items;
        }

        /// <summary>
        /// Localizes the command names through the process schemes of the bound runtime; a name
        /// that cannot be localized (no runtime, the process is gone) stays as it is stored.
        /// </summary>
        private async Task LocalizeCommandsAsync(List<InboxItem> items, CultureInfo culture)
        {
            // Without a bound runtime the stored names remain the localized names.
            if (Runtime == null)
            {
                return;
            }

            // Commands are flattened into process and command pairs and localized one call at a
            // time, each call awaited before the next.
            foreach (var command in items.SelectMany(i => i.AvailableCommands.Select(c => (i.ProcessId, Command: c))))
            {
                try
                {
                    // A null result or any exception, e.g. when the process no longer exists,
                    // keeps the stored name instead of failing the whole read.
                    command.Command.LocalizedName = await Runtime.GetLocalizedCommandNameAsync(command.ProcessId, command.Command.Name, culture).ConfigureAwait(false)
                                                    ?? command.Command.Name;
                }
                catch (Exception)
                {
                    command.Command.LocalizedName = command.Command.Name;
                }
            }
        }

        #endregion

        #region Outbox

        public async Task<int> GetOutboxCountByIdentityIdAsync(string identityId)
        {
            // Counts distinct processes, not records: three approvals in process A and one in B
            // give 2; with no match the Count stage yields no document, hence the null check
            // returning 0.
            var counted = await ApprovalHistory.Aggregate()
                .Match(OutboxFilter(identityId))
                .Group(h => h.ProcessId, g => new { ProcessId = g.Key })
                .Count()
                .FirstOrDefaultAsync().ConfigureAwait(false);

            return counted == null ? 0 : (int) counted.Count;
        }

        public async Task<List<OutboxItem>> GetOutboxByIdentityIdAsync(string identityId, Paging paging = null)
        {
            if (IsEmptyPage(paging))
            {
                return new List<OutboxItem>();
            }

            var groups = await ApprovalHistory.Aggregate(OutboxPipeline(identityId, paging)).ToListAsync().ConfigureAwait(false);

            // Field names match those of the $group stage; a null TriggerName gives a null
            // LastApproval, and times go through FromStore like other reads.
            return groups.Select(g => new OutboxItem
            {
                ProcessId = g["_id"].AsGuid,
                FirstApprovalTime = FromStore(g["FirstApprovalTime"].ToNullableUniversalTime()),
                LastApprovalTime = FromStore(g["LastApprovalTime"].ToNullableUniversalTime()),
                ApprovalCount = g["ApprovalCount"].ToInt32(),
                LastApproval = g["LastApproval"].IsBsonNull ? null : g["LastApproval"].AsString
            }).ToList();
        }

        /// <summary>
        /// The passed stages of the identity.
        /// </summary>
        private static FilterDefinition<WorkflowApprovalHistoryEntity> OutboxFilter(string identityId)
        {
            // Ne with null excludes planned stages, whose TransitionTime is null.
            return ApprovalFilter.Eq(h => h.IdentityId, identityId) & ApprovalFilter.Ne(h => h.TransitionTime, null);
        }

        /// <summary>
        /// One document per process the identity approved in: its first and last approval times,
        /// the number of approvals and the trigger of the last one, latest processes first.
        /// </summary>
        internal static PipelineDefinition<WorkflowApprovalHistoryEntity, BsonDocument> OutboxPipeline(string identityId, Paging paging)
        {
            // The typed filter is rendered to a BsonDocument with the entity serializer so it can
            // sit in a raw pipeline with the field names as they are mapped in storage.
            var serializer = global::MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry.GetSerializer<WorkflowApprovalHistoryEntity>();
            var match = OutboxFilter(identityId).Render(new RenderArgs<WorkflowApprovalHistoryEntity>(serializer,
                global::MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry));

            // The first $sort puts the newest transition first, with Sort breaking ties, so $first
            // takes the trigger of the latest approval; $min and $max do not depend on order. The
            // last $sort puts the latest processes first and uses _id for ties so pages stay
            // stable.
            var stages = new List<BsonDocument>
            {
                new BsonDocument("$match", match),
                new BsonDocument("$sort", new BsonDocument { { "TransitionTime", -1 }, { "Sort", -1 } }),
                new BsonDocument("$group", new BsonDocument
                {
                    { "_id", "$ProcessId" },
                    { "FirstApprovalTime", new BsonDocument("$min", "$TransitionTime") },
                    { "LastApprovalTime", new BsonDocument("$max", "$TransitionTime") },
                    { "ApprovalCount", new BsonDocument("$sum", 1) },
                    { "LastApproval", new BsonDocument("$first", "$TriggerName") }
                }),
                new BsonDocument("$sort", new BsonDocument { { "LastApprovalTime", -1 }, { "_id", 1 } })
            };

            // Skip and limit come after the final sort, so a page counts processes, not history
            // records.
            if (paging != null)
            {
                stages.Add(new BsonDocument("$skip", paging.SkipCount()));
                stages.Add(new BsonDocument("$limit", paging.PageSize));
            }

            return PipelineDefinition<WorkflowApprovalHistoryEntity, BsonDocument>.Create(stages);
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
            if (approvalHistoryItem == null)
            {
                throw new ArgumentNullException(nameof(approvalHistoryItem));
            }

            // Only a made transition can complete a planned stage; a planned stage itself always
            // goes to the insert.
            if (approvalHistoryItem.TransitionTime.HasValue)
            {
                // Ascending Sort picks the earliest open stage when several match; only identity,
                // time and commentary are overwritten, and a null commentary is stored as an empty
                // string.
                var completed = await ApprovalHistory.FindOneAndUpdateAsync(OpenStageFilter(approvalHistoryItem),
                    Builders<WorkflowApprovalHistoryEntity>.Update
                        .Set(h => h.IdentityId, approvalHistoryItem.IdentityId)
                        .Set(h => h.TransitionTime, approvalHistoryItem.TransitionTime)
                        .Set(h => h.Commentary, approvalHistoryItem.Commentary ?? string.Empty),
                    new FindOneAndUpdateOptions<WorkflowApprovalHistoryEntity> { Sort = Builders<WorkflowApprovalHistoryEntity>.Sort.Ascending(h => h.Sort) })
                    .ConfigureAwait(false);

                // No open stage matched, so the transition is recorded as a new record below.
                if (completed != null)
                {
                    return;
                }
            }

            // An empty Id gets a new Guid; allowed identities are joined into comma text.
            await ApprovalHistory.InsertOneAsync(new WorkflowApprovalHistoryEntity
            {
                Id = approvalHistoryItem.Id == Guid.Empty ? Guid.NewGuid() : approvalHistoryItem.Id,
                ProcessId = approvalHistoryItem.ProcessId,
                TenantId = approvalHistoryItem.TenantId,
                IdentityId = approvalHistoryItem.IdentityId,
                AllowedTo = JoinList(approvalHistoryItem.AllowedTo),
                TransitionTime = approvalHistoryItem.TransitionTime,
                Sort = approvalHistoryItem.Sort,
                InitialState = approvalHistoryItem.InitialState,
                DestinationState = approvalHistoryItem.DestinationState,
                TriggerName = approvalHistoryItem.TriggerName,
                Commentary = approvalHistoryItem.Commentary
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The planned stages of the process that the transition of the item passes.
        /// </summary>
        internal static FilterDefinition<WorkflowApprovalHistoryEntity> OpenStageFilter(ApprovalHistoryItem item)
        {
            // Eq with null on TransitionTime limits the match to stages not yet passed.
            return ApprovalFilter.And(
                ApprovalFilter.Eq(h => h.ProcessId, item.ProcessId),
                ApprovalFilter.Eq(h => h.TransitionTime, null),
                ApprovalFilter.Eq(h => h.InitialState, item.InitialState),
                ApprovalFilter.Eq(h => h.DestinationState, item.DestinationState),
                ApprovalFilter.Eq(h => h.TriggerName, item.TriggerName));
        }

        public async Task DropEmptyApprovalHistoryAsync(Guid processId)
        {
            // Only planned stages go; completed history of the process stays.
            await ApprovalHistory.DeleteManyAsync(ApprovalFilter.Eq(h => h.ProcessId, processId) & ApprovalFilter.Eq(h => h.TransitionTime, null)).ConfigureAwait(false);
        }

        public async Task DropApprovalHistoryByProcessIdAsync(Guid processId)
        {
            await ApprovalHistory.DeleteManyAsync(ApprovalFilter.Eq(h => h.ProcessId, processId)).ConfigureAwait(false);
        }

        public async Task DropApprovalHistoryByIdentityIdAsync(string identityId)
        {
            await ApprovalHistory.DeleteManyAsync(ApprovalFilter.Eq(h => h.IdentityId, identityId)).ConfigureAwait(false);
        }

        public async Task<int> GetApprovalHistoryCountByProcessIdAsync(Guid processId)
        {
            return (int) await ApprovalHistory.CountDocumentsAsync(ApprovalFilter.Eq(h => h.ProcessId, processId)).ConfigureAwait(false);
        }

        public async Task<int> GetApprovalHistoryCountByIdentityIdAsync(string identityId)
        {
            return (int) await ApprovalHistory.CountDocumentsAsync(ApprovalFilter.Eq(h => h.IdentityId, identityId)).ConfigureAwait(false);
        }

        public Task<List<ApprovalHistoryItem>> GetApprovalHistoryByProcessIdAsync(Guid processId, Paging paging = null)
        {
            // Orders by stage Sort, with Id for ties so pages are stable.
            return SelectApprovalHistoryAsync(ApprovalFilter.Eq(h => h.ProcessId, processId),
                Builders<WorkflowApprovalHistoryEntity>.Sort.Ascending(h => h.Sort).Ascending(h => h.Id), paging);
        }

        public Task<List<ApprovalHistoryItem>> GetApprovalHistoryByIdentityIdAsync(string identityId, Paging paging = null)
        {
            // Newest transitions come first; in MongoDB a null sorts below dates, so planned
            // stages with no time come last in this descending order.
            return SelectApprovalHistoryAsync(ApprovalFilter.Eq(h => h.IdentityId, identityId),
                Builders<WorkflowApprovalHistoryEntity>.Sort.Descending(h => h.TransitionTime).Ascending(h => h.ProcessId).Ascending(h => h.Sort), paging);
        }

        private async Task<List<ApprovalHistoryItem>> SelectApprovalHistoryAsync(FilterDefinition<WorkflowApprovalHistoryEntity> filter,
            SortDefinition<WorkflowApprovalHistoryEntity> sort, Paging paging)
        {
            if (IsEmptyPage(paging))
            {
                return new List<ApprovalHistoryItem>();
            }

            var stored = await Page(ApprovalHistory.Find(filter).Sort(sort), paging).ToListAsync().ConfigureAwait(false);

            return stored.Select(h => new ApprovalHistoryItem
            {
                Id = h.Id,
                ProcessId = h.ProcessId,
                TenantId = h.TenantId,
                IdentityId = h.IdentityId,
                AllowedTo = SplitList(h.AllowedTo),
                TransitionTime = FromStore(h.TransitionTime),
                Sort = h.Sort,
                InitialState = h.InitialState,
                DestinationState = h.DestinationState,
                TriggerName = h.TriggerName,
                Commentary = h.Commentary
            }).ToList();
        }

        #endregion

        private static string JoinList(IEnumerable<string> values)
        {
            // Null and empty entries are dropped: ["a", "", "b"] becomes "a,b" and a null list
            // becomes an empty string.
            return values == null ? string.Empty : string.Join(",", values.Where(v => !string.IsNullOrEmpty(v)));
        }

        private static List<string> SplitList(string value)
        {
            // Empty text gives an empty list, and empty entries are removed, so "a,,b" gives ["a",
            // "b"].
            return string.IsNullOrEmpty(value)
                ? new List<string>()
                : value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
