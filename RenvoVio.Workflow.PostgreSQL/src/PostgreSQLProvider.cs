using System;
using System.Reflection;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using FluentMigrator.Runner.VersionTableInfo;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tables;

namespace RenvoVio.Workflow.PostgreSQL
{
    /// <summary>
    /// Workflow engine persistence in PostgreSQL. The engine tables live in SchemaName and are
    /// created by the provider's migrations (IMigratable, run by RunMigrations).
    /// </summary>
    public partial class PostgreSQLProvider : IWorkflowProvider, IMigratable
    {
        /// <summary>
        /// Schema used when the options name none.
        /// </summary>
        public const string DefaultSchemaName = "public";

        /// <param name="options">Connection string, schema, history settings and command timeout</param>
        public PostgreSQLProvider(PersistenceProviderOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            ConnectionString = options.ConnectionString;
            SchemaName = string.IsNullOrEmpty(options.SchemaName) ? DefaultSchemaName : options.SchemaName;
            WriteToHistory = options.WriteToHistory;
            WriteSubProcessToRoot = options.WriteSubProcessToRoot;
            GlobalCommandTimeout = options.GlobalCommandTimeout;

            WorkflowProcessInstance = new WorkflowProcessInstance(SchemaName, GlobalCommandTimeout);
            WorkflowProcessInstanceStatus = new WorkflowProcessInstanceStatus(SchemaName, GlobalCommandTimeout);
            WorkflowProcessInstancePersistence = new WorkflowProcessInstancePersistence(SchemaName, GlobalCommandTimeout);
            WorkflowProcessScheme = new WorkflowProcessScheme(SchemaName, GlobalCommandTimeout);
            WorkflowProcessTransitionHistory = new WorkflowProcessTransitionHistory(SchemaName, GlobalCommandTimeout);
            WorkflowProcessTimer = new WorkflowProcessTimer(SchemaName, GlobalCommandTimeout);
            WorkflowScheme = new WorkflowScheme(SchemaName, GlobalCommandTimeout);
            WorkflowRuntimeTable = new WorkflowRuntimeTable(SchemaName, GlobalCommandTimeout);
            WorkflowGlobalParameter = new WorkflowGlobalParameter(SchemaName, GlobalCommandTimeout);
            WorkflowInbox = new WorkflowInbox(SchemaName, GlobalCommandTimeout);
            WorkflowApprovalHistory = new WorkflowApprovalHistory(SchemaName, GlobalCommandTimeout);
            WorkflowProcessAssignment = new WorkflowProcessAssignment(SchemaName, GlobalCommandTimeout);
        }

        public string Id => "Postgres";

        public string ConnectionString { get; }

        /// <summary>
        /// Schema of the engine tables ("public" unless the options name another).
        /// </summary>
        public string SchemaName { get; }

        /// <summary>
        /// Timeout in seconds of every command the provider and its table objects run.
        /// </summary>
        public int GlobalCommandTimeout { get; }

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

        public WorkflowProcessInstance WorkflowProcessInstance { get; }
        public WorkflowProcessInstanceStatus WorkflowProcessInstanceStatus { get; }
        public WorkflowProcessInstancePersistence WorkflowProcessInstancePersistence { get; }
        public WorkflowProcessScheme WorkflowProcessScheme { get; }
        public WorkflowProcessTransitionHistory WorkflowProcessTransitionHistory { get; }
        public WorkflowProcessTimer WorkflowProcessTimer { get; }
        public WorkflowScheme WorkflowScheme { get; }
        /// <summary>
        /// Table object of "WorkflowRuntime" (named apart from the engine's WorkflowRuntime class).
        /// </summary>
        public WorkflowRuntimeTable WorkflowRuntimeTable { get; }
        public WorkflowGlobalParameter WorkflowGlobalParameter { get; }
        public WorkflowInbox WorkflowInbox { get; }
        public WorkflowApprovalHistory WorkflowApprovalHistory { get; }
        public WorkflowProcessAssignment WorkflowProcessAssignment { get; }

        public void Init(WorkflowRuntime runtime)
        {
            Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        /// <summary>
        /// Opens a new connection; the caller disposes it.
        /// </summary>
        public NpgsqlConnection OpenConnection()
        {
            var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens a new connection without blocking; the caller disposes it.
        /// </summary>
        public async Task<NpgsqlConnection> OpenConnectionAsync()
        {
            var connection = new NpgsqlConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }

        /// <summary>
        /// Configures the runner for this database and schema: the engine migrations of this assembly
        /// (or of the given assembly), the version table in SchemaName, and a search path of SchemaName
        /// so that the scripts create their unqualified tables there.
        /// </summary>
        public void ConfigureMigrations(IMigrationRunnerBuilder builder, Assembly assembly = null)
        {
            var connectionString = new NpgsqlConnectionStringBuilder(ConnectionString) { SearchPath = SchemaName }.ConnectionString;
            builder
                .AddPostgres()
                .WithGlobalConnectionString(connectionString)
                .WithGlobalCommandTimeout(TimeSpan.FromSeconds(GlobalCommandTimeout))
                .ScanIn(assembly ?? typeof(PostgreSQLProvider).Assembly).For.Migrations().For.EmbeddedResources();
            builder.Services.AddScoped<IVersionTableMetaData>(_ => new PostgreSQLVersionTableMetaData(SchemaName));
        }
    }
}
