using System;
using System.Reflection;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using FluentMigrator.Runner.VersionTableInfo;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Oracle.Tables;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Workflow engine persistence in Oracle. The engine tables live in SchemaName (the connected
    /// user's schema when none is named) and are created by the provider's migrations (IMigratable,
    /// run by RunMigrations). Names longer than Oracle's 30 characters are shortened
    /// (WORKFLOWPROCESSINSTANCEP/S, WORKFLOWPROCESSTRANSITIONH) and the reserved Lock is LOCKFLAG.
    /// </summary>
    public partial class OracleProvider : IWorkflowProvider, IMigratable
    {
        /// <param name="options">Connection string, schema, history settings and command timeout</param>
        public OracleProvider(PersistenceProviderOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            ConnectionString = options.ConnectionString;
            SchemaName = options.SchemaName;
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

        public string Id => "Oracle";

        public string ConnectionString { get; }

        /// <summary>
        /// Schema of the engine tables; null or empty for the connected user's schema.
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
        /// Table object of WORKFLOWRUNTIME (named apart from the engine's WorkflowRuntime class).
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
        public OracleConnection OpenConnection()
        {
            var connection = new OracleConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens a new connection without blocking; the caller disposes it.
        /// </summary>
        public async Task<OracleConnection> OpenConnectionAsync()
        {
            var connection = new OracleConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }

        /// <summary>
        /// Configures the runner for this database and schema: the engine migrations of this assembly
        /// (or of the given assembly) and the version table in SchemaName, whose schema the engine
        /// migration also creates its tables in.
        /// </summary>
        public void ConfigureMigrations(IMigrationRunnerBuilder builder, Assembly assembly = null)
        {
            builder
                .AddOracleManaged()
                .WithGlobalConnectionString(ConnectionString)
                .WithGlobalCommandTimeout(TimeSpan.FromSeconds(GlobalCommandTimeout))
                .ScanIn(assembly ?? typeof(OracleProvider).Assembly).For.Migrations().For.EmbeddedResources();
            builder.Services.AddScoped<IVersionTableMetaData>(_ => new OracleVersionTableMetaData(SchemaName));
        }
    }
}
