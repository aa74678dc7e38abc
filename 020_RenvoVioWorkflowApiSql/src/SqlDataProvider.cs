/*
 * Exposes the workflow data operations backed by SQL. Every operation object is built from the
 * same SqlConfiguration, and TestConnection probes the database by activating that configuration
 * and opening a transaction.
 */
#nullable enable

using System.Threading.Tasks;
using RenvoVio.DataEngine;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Api.Sql.Operations;


namespace RenvoVio.Workflow.Api.Sql;

internal class SqlDataProvider: IDataProviderInternal
{
    private readonly SqlConfiguration _configuration;
    
    public SqlDataProvider(SqlConfiguration configuration)
    {
        Approvals = new Approvals(configuration);
        GlobalParameters = new GlobalParameters(configuration);
        InboxEntries = new InboxEntries(configuration);
        Parameters = new Parameters(configuration);
        Processes = new Processes(configuration);
        Runtimes = new Runtimes(configuration);
        Schemes = new Schemes(configuration);
        Statuses = new Statuses(configuration);
        Timers = new Timers(configuration);
        Transitions = new Transitions(configuration);
        _configuration = configuration;
    }
    
    public async Task TestConnection()
    {
        var workflowDatabase = new WorkflowDatabase();
        // The configuration scope is entered before the session is used, so the transaction below
        // runs under this provider's builder and options.
        await using var _ = _configuration.Use();
        
        // The transaction is disposed without committing, so only its successful start matters.
        // Any failure surfaces as an exception from the returned task.
        await using var __ = await workflowDatabase.Session.BeginTransactionAsync();
    }

    public IApprovals Approvals { get; }
    public IGlobalParameters GlobalParameters { get; }
    public IInboxEntries InboxEntries { get; }
    public IParameters Parameters { get; }
    public IProcesses Processes { get; }
    public IRuntimes Runtimes { get; }
    public ISchemes Schemes { get; }
    public IStatuses Statuses { get; }
    public ITimers Timers { get; }
    public ITransitions Transitions { get; }
}
