/*
 * Bundles the Workflow API's ten operation groups for one MongoDB database. The constructor passes
 * a single MongoConfiguration, and with it one client and database, to each group. It also keeps
 * that configuration so TestConnection can reach the database directly.
 */
using MongoDB.Bson;
using RenvoVio.Workflow.Api.Mongo.Operations;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Services;

namespace RenvoVio.Workflow.Api.Mongo;

/// <summary>
/// The Workflow API's data operations on MongoDB; every group shares one configuration.
/// </summary>
internal class MongoDataProvider : IDataProviderInternal
{
    /// <summary>
    /// This field is read only by TestConnection; the groups hold their own reference to the same
    /// object.
    /// </summary>
    private readonly MongoConfiguration _configuration;

    public MongoDataProvider(MongoConfiguration configuration)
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

    /// <summary>
    /// Pings the database; an unreachable server surfaces as the driver's exception.
    /// </summary>
    public async Task TestConnection()
    {
        // Only completion matters. The reply document is discarded, so any answer from the server
        // counts as a passed test.
        await _configuration.Database.RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1));
    }

    /// <summary>
    /// Each group is set once in the constructor and never replaced, so a caller may keep the
    /// reference.
    /// </summary>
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
