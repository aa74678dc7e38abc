/*
 * Groups one table accessor for each server table, all built from the workflow OracleProvider's
 * schema name and global command timeout, so they address the same schema with the same timeout.
 * The accessors are created once in the constructor and exposed through read-only properties, so
 * every caller holding this provider uses the same instances.
 */
using RenvoVio.Workflow.Oracle;

namespace RenvoVio.WorkflowServer.Model.Oracle;

public class WorkflowServerOracleProvider
{
    /// <summary>
    /// All seven accessors are created eagerly here; adding a table means adding both a line here
    /// and a property below.
    /// </summary>
    public WorkflowServerOracleProvider(OracleProvider workflowProvider)
    {
        WorkflowProcessLogs = new WorkflowProcessLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowSchemeEx = new WorkflowSchemeEx(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowServerLogs = new WorkflowServerLogs(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowServerProcessHistory = new WorkflowServerProcessHistory(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowServerStats = new WorkflowServerStats(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowServerUser = new WorkflowServerUser(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
        WorkflowServerUserCredential = new WorkflowServerUserCredential(workflowProvider.SchemaName, workflowProvider.GlobalCommandTimeout);
    }
        

    public WorkflowProcessLogs WorkflowProcessLogs { get; }
        
    public WorkflowSchemeEx WorkflowSchemeEx { get; }
        
    public WorkflowServerLogs WorkflowServerLogs { get; }
        
    public WorkflowServerProcessHistory WorkflowServerProcessHistory { get; }
        
    public WorkflowServerStats WorkflowServerStats { get; }
        
    public WorkflowServerUser WorkflowServerUser { get; }
        
    public WorkflowServerUserCredential WorkflowServerUserCredential { get; }
}
