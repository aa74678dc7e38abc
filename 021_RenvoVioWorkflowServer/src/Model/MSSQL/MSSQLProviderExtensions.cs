/*
 * Extension methods on MSSQLProvider that hand out the server's table objects for process logs,
 * schemes, server logs, history, stats, users and credentials. Each method ignores the provider it
 * is called on and returns the matching member of the static Provider field. Provider therefore
 * has to be assigned before any of these methods runs.
 */
using RenvoVio.Workflow.DbPersistence;

namespace RenvoVio.WorkflowServer.Model.MSSQL;

public static class MSSQLProviderExtensions
{
    /// <summary>
    /// One static instance that every extension method reads, so all MSSQLProvider instances share
    /// the same table objects.
    /// </summary>
    public static WorkflowServerMSSQLProvider? Provider;

    public static WorkflowProcessLogs WorkflowProcessLogs(this MSSQLProvider provider)
    {
        return Provider.WorkflowProcessLogs;
    }

    public static WorkflowSchemeEx WorkflowSchemeEx(this MSSQLProvider provider)
    {
        return Provider.WorkflowSchemeEx;
    }

    public static WorkflowServerLogs WorkflowServerLogs(this MSSQLProvider provider)
    {
        return Provider.WorkflowServerLogs;
    }

    public static WorkflowServerProcessHistory WorkflowServerProcessHistory(this MSSQLProvider provider)
    {
        return Provider.WorkflowServerProcessHistory;
    }

    public static WorkflowServerStats WorkflowServerStats(this MSSQLProvider provider)
    {
        return Provider.WorkflowServerStats;
    }

    public static WorkflowServerUser WorkflowServerUser(this MSSQLProvider provider)
    {
        return Provider.WorkflowServerUser;
    }

    public static WorkflowServerUserCredential WorkflowServerUserCredential(this MSSQLProvider provider)
    {
        return Provider.WorkflowServerUserCredential;
    }
}
