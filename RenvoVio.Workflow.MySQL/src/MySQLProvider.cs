using System;
using System.Reflection;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using MySqlConnector;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.MySQL.Tables;

namespace RenvoVio.Workflow.MySQL
{
    /// <summary>
    /// Workflow engine persistence in MySQL or MariaDB. The engine tables live in the database of
    /// the connection string (MySQL has no schemas) and are created by the provider's migrations
    /// (IMigratable, run by RunMigrations).
    /// </summary>
    public partial class MySQLProvider : IWorkflowProvider, IMigratable
    {
        /// <param name="options">Connection string, history settings and command timeout; SchemaName is not used</param>
        public MySQLProvider(PersistenceProviderOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            ConnectionString = options.ConnectionString;
            WriteToHistory = options.WriteToHistory;
            WriteSubProcessToRoot = options.WriteSubProcessToRoot;
            GlobalCommandTimeout = options.GlobalCommandTimeout;

            // Guids are BINARY(16) in Guid.ToByteArray order; with this format the driver writes
            // Guid parameters and reads BINARY(16) columns that way, also in the server's own SQL.
            _connectionString = new MySqlConnectionStringBuilder(ConnectionString) { GuidFormat = MySqlGuidFormat.LittleEndianBinary16 }.ConnectionString;

            WorkflowProcessInstance = new WorkflowProcessInstance(GlobalCommandTimeout);
            WorkflowProcessInstanceStatus = new WorkflowProcessInstanceStatus(GlobalCommandTimeout);
            WorkflowProcessInstancePersistence = new WorkflowProcessInstancePersistence(GlobalCommandTimeout);
            WorkflowProcessScheme = new WorkflowProcessScheme(GlobalCommandTimeout);
            WorkflowProcessTransitionHistory = new WorkflowProcessTransitionHistory(GlobalCommandTimeout);
            WorkflowProcessTimer = new WorkflowProcessTimer(GlobalCommandTimeout);
            WorkflowScheme = new WorkflowScheme(GlobalCommandTimeout);
            WorkflowRuntimeTable = new WorkflowRuntimeTable(GlobalCommandTimeout);
            WorkflowGlobalParameter = new WorkflowGlobalParameter(GlobalCommandTimeout);
            WorkflowInbox = new WorkflowInbox(GlobalCommandTimeout);
            WorkflowApprovalHistory = new WorkflowApprovalHistory(GlobalCommandTimeout);
            WorkflowProcessAssignment = new WorkflowProcessAssignment(GlobalCommandTimeout);
        }

        private readonly string _connectionString;

        public string Id => "Mysql";

        public string ConnectionString { get; }

        /// <summary>
        /// Timeout in seconds of every command the provider and its table objects run.
        /// </summary>
        public int GlobalCommandTimeout { get; }

        /// <summary>
        /// Whether transitions are written to workflowprocesstransitionhistory.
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
        /// Table object of `workflowruntime` (named apart from the engine's WorkflowRuntime class).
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
        public MySqlConnection OpenConnection()
        {
            var connection = new MySqlConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens a new connection without blocking; the caller disposes it.
        /// </summary>
        public async Task<MySqlConnection> OpenConnectionAsync()
        {
            var connection = new MySqlConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }

        /// <summary>
        /// Configures the runner for this database: the engine migrations of this assembly (or of
        /// the given assembly), with FluentMigrator's version table in the same database.
        /// </summary>
        public void ConfigureMigrations(IMigrationRunnerBuilder builder, Assembly assembly = null)
        {
            builder
                .AddMySql5()
                .WithGlobalConnectionString(_connectionString)
                .WithGlobalCommandTimeout(TimeSpan.FromSeconds(GlobalCommandTimeout))
                .ScanIn(assembly ?? typeof(MySQLProvider).Assembly).For.Migrations().For.EmbeddedResources();
        }
    }
}
