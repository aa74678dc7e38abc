/*
 * Creates one instance of each table accessor class of the workflow server and exposes them as
 * read-only properties. Each accessor gets the GlobalCommandTimeout of the given MySQLProvider,
 * read once in the constructor, so all seven use the same timeout. Because the int is copied, a
 * later change on the provider does not reach them.
 */
using RenvoVio.Workflow.MySQL;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	public class WorkflowServerMySQLProvider
	{
		public WorkflowProcessLogs WorkflowProcessLogs { get; }
		public WorkflowSchemeEx WorkflowSchemeEx { get; }
		public WorkflowServerLogs WorkflowServerLogs { get; }
		public WorkflowServerProcessHistory WorkflowServerProcessHistory { get; }
		public WorkflowServerStats WorkflowServerStats { get; }
		public WorkflowServerUser WorkflowServerUser { get; }
		public WorkflowServerUserCredential WorkflowServerUserCredential { get; }

		/// <summary>
		/// The provider is used only for its timeout and is not stored.
		/// </summary>
		public WorkflowServerMySQLProvider(MySQLProvider workflowProvider)
		{
			WorkflowProcessLogs = new WorkflowProcessLogs(workflowProvider.GlobalCommandTimeout);
			WorkflowSchemeEx = new WorkflowSchemeEx(workflowProvider.GlobalCommandTimeout);
			WorkflowServerLogs = new WorkflowServerLogs(workflowProvider.GlobalCommandTimeout);
			WorkflowServerProcessHistory = new WorkflowServerProcessHistory(workflowProvider.GlobalCommandTimeout);
			WorkflowServerStats = new WorkflowServerStats(workflowProvider.GlobalCommandTimeout);
			WorkflowServerUser = new WorkflowServerUser(workflowProvider.GlobalCommandTimeout);
			WorkflowServerUserCredential = new WorkflowServerUserCredential(workflowProvider.GlobalCommandTimeout);
		}
	}
}
