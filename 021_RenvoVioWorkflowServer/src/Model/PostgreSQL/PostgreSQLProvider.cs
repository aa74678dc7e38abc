/*
 * Builds the server's extra PostgreSQL table objects and exposes them through extension methods on
 * PostgreSQLProvider. WorkflowServerPostgreSQLProvider creates all seven from the workflow
 * provider's schema name and command timeout. An instance of it must be stored in the static
 * Provider field before any extension runs, because each extension reads only from that field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using RenvoVio.Workflow.PostgreSQL;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    public static class PostgreSQLProviderExtensions
    {
        /// <summary>
        /// Every PostgreSQLProvider instance shares this field; while it is null, each extension
        /// below throws NullReferenceException.
        /// </summary>
        public static WorkflowServerPostgreSQLProvider Provider;
        /// <summary>
        /// The receiver only selects this overload; its own schema and timeout are not consulted,
        /// only those captured when the stored instance was built.
        /// </summary>
        public static WorkflowProcessLogs WorkflowProcessLogs(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowProcessLogs;
        }

        public static WorkflowSchemeEx WorkflowSchemeEx(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowSchemeEx;
        }

        public static WorkflowServerLogs WorkflowServerLogs(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowServerLogs;
        }

        public static WorkflowServerProcessHistory WorkflowServerProcessHistory(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowServerProcessHistory;
        }

        public static WorkflowServerStats WorkflowServerStats(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowServerStats;
        }

        public static WorkflowServerUser WorkflowServerUser(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowServerUser;
        }

        public static WorkflowServerUserCredential WorkflowServerUserCredential(this PostgreSQLProvider provider)
        {
            return Provider.WorkflowServerUserCredential;
        }
    }

    public class WorkflowServerPostgreSQLProvider
    {
        /// <summary>
        /// Passes the same SchemaName and GlobalCommandTimeout to every table object, so all seven
        /// target one schema with one timeout. A null workflowProvider throws
        /// NullReferenceException on the first assignment.
        /// </summary>
        public WorkflowServerPostgreSQLProvider(PostgreSQLProvider workflowProvider)
        {
            this.WorkflowProcessLogs = new WorkflowProcessLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowSchemeEx = new WorkflowSchemeEx(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowServerLogs = new WorkflowServerLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowServerProcessHistory = new WorkflowServerProcessHistory(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowServerStats = new WorkflowServerStats(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowServerUser = new WorkflowServerUser(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            this.WorkflowServerUserCredential = new WorkflowServerUserCredential(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        }

        /// <summary>
        /// The properties are get-only, so the set of table objects is fixed once the constructor
        /// returns.
        /// </summary>
        public WorkflowProcessLogs WorkflowProcessLogs { get; }
        public WorkflowSchemeEx WorkflowSchemeEx { get; }
        public WorkflowServerLogs WorkflowServerLogs { get; }
        public WorkflowServerProcessHistory WorkflowServerProcessHistory { get; }
        public WorkflowServerStats WorkflowServerStats { get; }
        public WorkflowServerUser WorkflowServerUser { get; }
        public WorkflowServerUserCredential WorkflowServerUserCredential { get; }
    }
}
