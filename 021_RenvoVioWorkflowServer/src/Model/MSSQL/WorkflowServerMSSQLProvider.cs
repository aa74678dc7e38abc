/*
 * Builds one mapper per workflow-server table from an MSSQLProvider. Each mapper gets the
 * provider's SchemaName and GlobalCommandTimeout, so all seven address the same schema with the
 * same timeout. The instances are created once in the constructor and exposed through get-only
 * properties, so callers share them for the lifetime of this object.
 */
using RenvoVio.Workflow.DbPersistence;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerMSSQLProvider
    {
        public WorkflowProcessLogs WorkflowProcessLogs { get; }
        public WorkflowSchemeEx WorkflowSchemeEx { get; }
        public WorkflowServerLogs WorkflowServerLogs { get; }
        public WorkflowServerProcessHistory WorkflowServerProcessHistory { get; }
        public WorkflowServerStats WorkflowServerStats { get; }
        public WorkflowServerUser WorkflowServerUser { get; }
        public WorkflowServerUserCredential WorkflowServerUserCredential { get; }
        /// <summary>
        /// The schema name and the timeout are passed as values when each mapper is built, so later
        /// changes on workflowProvider do not reach these instances.
        /// </summary>
        public WorkflowServerMSSQLProvider(MSSQLProvider workflowProvider)
        {
            WorkflowProcessLogs = new WorkflowProcessLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowSchemeEx = new WorkflowSchemeEx(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowServerLogs = new WorkflowServerLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowServerProcessHistory = new WorkflowServerProcessHistory(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowServerStats = new WorkflowServerStats(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowServerUser = new WorkflowServerUser(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
            WorkflowServerUserCredential = new WorkflowServerUserCredential(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        }
    }
}
