using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Workflow engine persistence in MongoDB. Each engine table of the SQL providers is a collection
    /// of the same name; the status and the persisted parameters of a process are embedded in its
    /// WorkflowProcessInstance document. There are no migrations: the indexes the queries rely on are
    /// created by Init.
    /// </summary>
    public partial class MongoDBProvider : IWorkflowProvider
    {
        public const string WorkflowProcessInstanceCollection = "WorkflowProcessInstance";
        public const string WorkflowProcessSchemeCollection = "WorkflowProcessScheme";
        public const string WorkflowProcessTransitionHistoryCollection = "WorkflowProcessTransitionHistory";
        public const string WorkflowProcessTimerCollection = "WorkflowProcessTimer";
        public const string WorkflowSchemeCollection = "WorkflowScheme";
        public const string WorkflowRuntimeCollection = "WorkflowRuntime";
        public const string WorkflowGlobalParameterCollection = "WorkflowGlobalParameter";
        public const string WorkflowInboxCollection = "WorkflowInbox";
        public const string WorkflowApprovalHistoryCollection = "WorkflowApprovalHistory";
        public const string WorkflowProcessAssignmentCollection = "WorkflowProcessAssignment";
        public const string WorkflowFormCollection = "WorkflowForm";

        static MongoDBProvider()
        {
            // The 3.x driver writes no Guid until a representation is chosen; the server code builds
            // its _id filters as Standard binaries, so every Guid is stored that way.
            BsonSerializer.TryRegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));

            // Documents are shared with the server and the Workflow API, which may add fields of
            // their own: the engine's classes skip what they do not know.
            ConventionRegistry.Register("RenvoVio.Workflow.MongoDB",
                new ConventionPack { new IgnoreExtraElementsConvention(true) },
                type => type.Namespace == typeof(IEntity).Namespace || type.Namespace == typeof(MongoDBProvider).Namespace);

            // The runtime record has no Id property: its key is the runtime id.
            BsonClassMap.TryRegisterClassMap<WorkflowRuntimeEntity>(map =>
            {
                map.AutoMap();
                map.MapIdMember(r => r.RuntimeId);
            });
        }

        /// <param name="options">Connection string (its database names the store, else SchemaName) and history settings</param>
        public MongoDBProvider(PersistenceProviderOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            ConnectionString = options.ConnectionString;
            WriteToHistory = options.WriteToHistory;
            WriteSubProcessToRoot = options.WriteSubProcessToRoot;

            var url = MongoUrl.Create(options.ConnectionString);
            var databaseName = string.IsNullOrEmpty(url.DatabaseName) ? options.SchemaName : url.DatabaseName;
            if (string.IsNullOrEmpty(databaseName))
                throw new ArgumentException("The connection string names no database and no schema name is given.", nameof(options));

            Store = new MongoClient(url).GetDatabase(databaseName);
        }

        public string Id => "Mongo";

        public string ConnectionString { get; }

        /// <summary>
        /// The database of the engine collections; the server keeps its own collections there too.
        /// </summary>
        public IMongoDatabase Store { get; }

        /// <summary>
        /// Whether transitions are written to WorkflowProcessTransitionHistory.
        /// </summary>
        public bool WriteToHistory { get; }

        /// <summary>
        /// Whether the history of a subprocess is written under its root process.
        /// </summary>
        public bool WriteSubProcessToRoot { get; }

        /// <summary>
        /// The runtime bound by Init; null before.
        /// </summary>
        public WorkflowRuntime Runtime { get; private set; }

        internal IMongoCollection<WorkflowProcessInstance> Processes => Store.GetCollection<WorkflowProcessInstance>(WorkflowProcessInstanceCollection);
        internal IMongoCollection<WorkflowProcessSchemeEntity> ProcessSchemes => Store.GetCollection<WorkflowProcessSchemeEntity>(WorkflowProcessSchemeCollection);
        internal IMongoCollection<WorkflowProcessTransitionHistoryEntity> TransitionHistory => Store.GetCollection<WorkflowProcessTransitionHistoryEntity>(WorkflowProcessTransitionHistoryCollection);
        internal IMongoCollection<WorkflowProcessTimerEntity> Timers => Store.GetCollection<WorkflowProcessTimerEntity>(WorkflowProcessTimerCollection);
        internal IMongoCollection<WorkflowSchemeDocument> Schemes => Store.GetCollection<WorkflowSchemeDocument>(WorkflowSchemeCollection);
        internal IMongoCollection<WorkflowRuntimeEntity> Runtimes => Store.GetCollection<WorkflowRuntimeEntity>(WorkflowRuntimeCollection);
        internal IMongoCollection<WorkflowGlobalParameterEntity> GlobalParameters => Store.GetCollection<WorkflowGlobalParameterEntity>(WorkflowGlobalParameterCollection);
        internal IMongoCollection<InboxEntity> Inbox => Store.GetCollection<InboxEntity>(WorkflowInboxCollection);
        internal IMongoCollection<WorkflowApprovalHistoryEntity> ApprovalHistory => Store.GetCollection<WorkflowApprovalHistoryEntity>(WorkflowApprovalHistoryCollection);
        internal IMongoCollection<WorkflowProcessAssignmentEntity> Assignments => Store.GetCollection<WorkflowProcessAssignmentEntity>(WorkflowProcessAssignmentCollection);
        internal IMongoCollection<WorkflowFormEntity> Forms => Store.GetCollection<WorkflowFormEntity>(WorkflowFormCollection);

        /// <summary>
        /// Binds the runtime and creates the indexes (creating an existing index does nothing).
        /// </summary>
        public void Init(WorkflowRuntime runtime)
        {
            Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            CreateIndexesAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The unique indexes stand in for the keys of the SQL tables: the upserts of timers, global
        /// parameters, designer schemes and forms depend on them to store a key once.
        /// </summary>
        private async Task CreateIndexesAsync()
        {
            var unique = new CreateIndexOptions { Unique = true };

            await Processes.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<WorkflowProcessInstance>(Builders<WorkflowProcessInstance>.IndexKeys.Ascending(p => p.RootProcessId)),
                new CreateIndexModel<WorkflowProcessInstance>(Builders<WorkflowProcessInstance>.IndexKeys.Ascending("Status.Status").Ascending("Status.RuntimeId"))
            }).ConfigureAwait(false);

            await ProcessSchemes.Indexes.CreateManyAsync(new[]
            {
                // A key pattern apart from the partial index below, which a server may refuse to share.
                new CreateIndexModel<WorkflowProcessSchemeEntity>(Builders<WorkflowProcessSchemeEntity>.IndexKeys
                    .Ascending(s => s.SchemeCode).Ascending(s => s.RootSchemeId).Ascending(s => s.DefiningParametersHash).Ascending(s => s.TenantId)
                    .Ascending(s => s.IsObsolete)),
                // One current version of a scheme: SaveSchemeAsync relies on it when runtimes race.
                new CreateIndexModel<WorkflowProcessSchemeEntity>(Builders<WorkflowProcessSchemeEntity>.IndexKeys
                        .Ascending(s => s.SchemeCode).Ascending(s => s.RootSchemeId).Ascending(s => s.DefiningParametersHash).Ascending(s => s.TenantId),
                    new CreateIndexOptions<WorkflowProcessSchemeEntity>
                    {
                        Unique = true,
                        Name = "CurrentVersion",
                        PartialFilterExpression = Builders<WorkflowProcessSchemeEntity>.Filter.Eq(s => s.IsObsolete, false)
                    })
            }).ConfigureAwait(false);

            await TransitionHistory.Indexes.CreateOneAsync(new CreateIndexModel<WorkflowProcessTransitionHistoryEntity>(
                Builders<WorkflowProcessTransitionHistoryEntity>.IndexKeys.Ascending(h => h.ProcessId).Ascending(h => h.TransitionTime))).ConfigureAwait(false);

            await Timers.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<WorkflowProcessTimerEntity>(Builders<WorkflowProcessTimerEntity>.IndexKeys.Ascending(t => t.ProcessId).Ascending(t => t.Name), unique),
                new CreateIndexModel<WorkflowProcessTimerEntity>(Builders<WorkflowProcessTimerEntity>.IndexKeys.Ascending(t => t.Ignore).Ascending(t => t.NextExecutionDateTime))
            }).ConfigureAwait(false);

            await Schemes.Indexes.CreateOneAsync(new CreateIndexModel<WorkflowSchemeDocument>(
                Builders<WorkflowSchemeDocument>.IndexKeys.Ascending(s => s.Code), unique)).ConfigureAwait(false);

            await GlobalParameters.Indexes.CreateOneAsync(new CreateIndexModel<WorkflowGlobalParameterEntity>(
                Builders<WorkflowGlobalParameterEntity>.IndexKeys.Ascending(p => p.Type).Ascending(p => p.Name).Ascending(p => p.TenantId), unique)).ConfigureAwait(false);

            await Inbox.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<InboxEntity>(Builders<InboxEntity>.IndexKeys.Ascending(i => i.ProcessId)),
                new CreateIndexModel<InboxEntity>(Builders<InboxEntity>.IndexKeys.Ascending(i => i.IdentityId))
            }).ConfigureAwait(false);

            await ApprovalHistory.Indexes.CreateManyAsync(new[]
            {
                new CreateIndexModel<WorkflowApprovalHistoryEntity>(Builders<WorkflowApprovalHistoryEntity>.IndexKeys.Ascending(h => h.ProcessId).Ascending(h => h.Sort)),
                new CreateIndexModel<WorkflowApprovalHistoryEntity>(Builders<WorkflowApprovalHistoryEntity>.IndexKeys.Ascending(h => h.IdentityId))
            }).ConfigureAwait(false);

            await Assignments.Indexes.CreateOneAsync(new CreateIndexModel<WorkflowProcessAssignmentEntity>(
                Builders<WorkflowProcessAssignmentEntity>.IndexKeys.Ascending(a => a.ProcessId))).ConfigureAwait(false);

            await Forms.Indexes.CreateOneAsync(new CreateIndexModel<WorkflowFormEntity>(
                Builders<WorkflowFormEntity>.IndexKeys.Ascending(f => f.Name).Ascending(f => f.Version).Ascending(f => f.TenantId), unique)).ConfigureAwait(false);
        }

        /// <summary>
        /// The current time of the bound runtime, or local time before Init.
        /// </summary>
        private DateTime RuntimeNow => Runtime?.RuntimeDateTimeNow ?? DateTime.Now;

        /// <summary>
        /// The id of the bound runtime; throws before Init.
        /// </summary>
        private string CurrentRuntimeId => Runtime?.Id ?? throw new InvalidOperationException("The provider is not bound to a runtime. Call Init first.");

        /// <summary>
        /// MongoDB keeps times in UTC and reads them back as UTC; a runtime on local time gets them
        /// back in local time, so that they compare with its clock as they were written.
        /// </summary>
        private DateTime FromStore(DateTime stored)
        {
            return stored.Kind == DateTimeKind.Utc && RuntimeNow.Kind != DateTimeKind.Utc ? stored.ToLocalTime() : stored;
        }

        private DateTime? FromStore(DateTime? stored)
        {
            return stored.HasValue ? FromStore(stored.Value) : null;
        }

        /// <summary>
        /// A page of no rows: Limit(0) would mean no limit to the server.
        /// </summary>
        private static bool IsEmptyPage(Paging paging) => paging != null && paging.PageSize <= 0;

        private static IFindFluent<TDocument, TProjection> Page<TDocument, TProjection>(IFindFluent<TDocument, TProjection> find, Paging paging)
        {
            return paging == null ? find : find.Skip(paging.SkipCount()).Limit(paging.PageSize);
        }

        private static bool IsDuplicateKey(Exception exception)
        {
            return exception switch
            {
                MongoWriteException write => write.WriteError?.Category == ServerErrorCategory.DuplicateKey,
                MongoBulkWriteException bulk => bulk.WriteErrors.Any(e => e.Category == ServerErrorCategory.DuplicateKey),
                MongoCommandException command => command.Code == 11000,
                _ => false
            };
        }
    }
}
